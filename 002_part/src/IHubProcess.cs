/// <summary>Process starter and user-visible recovery reporter the Bootstrapper injects.</summary>
internal interface IHubHost
{
    /// <summary>
    /// Returns the started process so the caller can poll HasExited and ExitCode or kill it.
    /// </summary>
    IHubProcess Start(string exe, string args, string workDir);
    /// <summary>
    /// key selects a Messages entry such as start-failed; the Windows host ignores detail.
    /// </summary>
    void        Report(string key, string detail);
}

/// <summary>The started process as the Bootstrapper observes it.</summary>
internal interface IHubProcess
{
    bool HasExited { get; }
    int  ExitCode  { get; }
    void Kill();
}
