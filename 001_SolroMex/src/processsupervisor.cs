/// <summary>
/// Interfaces for starting processes, reporting status, and checking or killing a started process.
/// </summary>
internal interface IHubHost
{
    IHubProcess Start(string exe, string args, string workDir);
    void Report(string key, string detail);
}

internal interface IHubProcess
{
    bool HasExited { get; }
    int ExitCode { get; }
    void Kill();
}
