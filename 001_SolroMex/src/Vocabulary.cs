/*
 * Declares the shared vocabulary for update work: how a file is treated, how a failure is classed,
 * what a retry decision carries and which phase the launcher is in.
 */
public enum FileRole { Managed, InitializeOnce, Personal, Generated, Unknown }

internal enum Failure { Temporary, Throttled, Range, Permanent, Cancelled }

internal struct RetryDecision
{
    internal bool Retry, ResetToZero;
    internal int DelayMs;
    internal string Reason;
}

internal enum Phase
{
    Starting, Empty, Checking, Update, Repair, Queued, Transfer, Paused,
    Commit, Ready, Running, Configuring, Error, Stopping
}
