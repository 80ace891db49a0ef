using System.IO;
using SolroMex;
using Xunit;

public class BootTests
{
    [Fact]
    public void StagedHubIsStartedConfirmedAndCommitted()
    {
        using (var home = new BootHome())
        {
            home.Stage(2, "HubStandIn.exe");
            int gone;
            // Starts a short process and waits for it to end, so --update receives the id of a
            // process that no longer exists.
            using (var old = System.Diagnostics.Process.Start("true")) { old.WaitForExit(); gone = old.Id; }
            Assert.Equal(0, home.Run("--update", gone.ToString()));
            var state = home.State;
            // The four fields are compared as one string array so a failure shows them all: after
            // the commit v2 is active, v1 is previous and the floor is 2.
            Assert.Equal(new[] { "IDLE", "2", "1", "2" }, new[] { state.Phase, state.Active + "", state.Previous + "", state.Floor + "" });
            Assert.Contains("committed v2 (previous v1)", home.Log);
            // Seeding over that state, as a hub unpacked again, makes the seeded version active.
            Boot.Seed(home.Dir, 3, Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "HubStandIn.exe"));
            Assert.Equal(3, home.State.Active);
        }
    }

    [Fact]
    public void CandidateThatNeverConfirmsIsRejectedAndThePreviousHubStarts()
    {
        using (var home = new BootHome())
        {
            home.Stage(2, "Game.exe");
            Assert.Equal(0, home.Run());
            var state = home.State;
            Assert.Equal(1, state.Active);
            Assert.Equal(new[] { 2 }, state.Bad);
            Assert.False(Directory.Exists(Path.Combine(home.Dir, "Launcher", "Versions", "2")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(home.Dir, "Launcher", "failed-version")));
            Assert.Contains("rollback of v2: no-confirmation", home.Log);
            // A version that was rolled back is refused when staged again, even with a program
            // that would confirm.
            var again = Assert.Throws<BootException>(() => home.Stage(2, "HubStandIn.exe"));
            Assert.Equal("failed-before", again.Message);
        }
    }

    [Fact]
    public void StartInterruptedAfterItsJournalEntryResumesOnTheNextRun()
    {
        using (var home = new BootHome())
        {
            home.Stage(2, "HubStandIn.exe");
            var boot = new Boot(home.Dir) { Host = new RecordingHost() };
            // The Point hook is called with step names; throwing at start.saved stops the run
            // after the STARTING phase has been saved.
            boot.Point = point => { if (point == "start.saved") throw new SimulatedCrash(point); };
            Assert.Throws<SimulatedCrash>(() => boot.Run(new string[0]));
            Assert.Equal("STARTING", home.State.Phase);
            Assert.Equal(0, home.Run());
            Assert.Equal(2, home.State.Active);
        }
    }

    [Fact]
    public void SecondBootManagerIsRefusedWhileTheLockIsHeld()
    {
        using (var home = new BootHome())
        using (new FileStream(Path.Combine(home.Dir, "Launcher", "State", "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var host = new RecordingHost();
            // LockWaitMs of 100 keeps the refused attempt short while the test holds the lock file
            // open with FileShare.None.
            var boot = new Boot(home.Dir) { Host = host, LockWaitMs = 100 };
            Assert.Equal((int)ExitCode.Busy, boot.Run(new string[0]));
            Assert.Equal(new[] { "busy" }, host.Reports);
            Assert.Equal("busy", Assert.Throws<BootException>(() => boot.Request(2, "", 0)).Message);
        }
    }

    [Fact]
    public void ActiveHubThatNoLongerVerifiesFallsBackOnceThenNeedsRecovery()
    {
        using (var home = new BootHome())
        {
            home.Stage(2, "HubStandIn.exe");
            Assert.Equal(0, home.Run());
            // One extra byte makes the v2 Hub.exe fail its check, so the next run falls back to v1
            // and still exits 0.
            File.AppendAllText(Path.Combine(home.Dir, "Launcher", "Versions", "2", "Hub.exe"), "x");
            Assert.Equal(0, home.Run());
            Assert.Equal(1, home.State.Active);
            File.AppendAllText(Path.Combine(home.Dir, "Launcher", "Versions", "1", "Hub.exe"), "x");
            Assert.Equal((int)ExitCode.NeedRecovery, home.Run());
            Assert.Contains("no verified fallback", home.Log);
        }
    }
}
