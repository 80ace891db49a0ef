/*
 * Calls the Worker's Main by reflection with an unknown verb and expects exit 2, then runs Boot on
 * an empty folder, where no version verifies, and expects NeedRecovery with one recovery report.
 */
using SolroMex;
using Xunit;

public class BuildTests
{
    [Fact]
    public void WorkerRejectsAnUnknownVerbWithExitTwo()
    {
        Assert.Equal(2, Programs.Main(typeof(Worker), "nonsense"));
    }

    [Fact]
    public void BootWithNoVerifiableVersionAsksForRecovery()
    {
        using (var root = new Scratch())
        {
            var host = new RecordingHost();
            var boot = new Boot(root.Dir) { Host = host };
            Assert.Equal((int)ExitCode.NeedRecovery, boot.Run(new string[0]));
            Assert.Equal(new[] { "recovery" }, host.Reports);
        }
    }
}
