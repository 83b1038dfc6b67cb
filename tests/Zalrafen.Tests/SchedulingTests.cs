/*
 * Drives Scheduler by hand through Process(time), using a command that logs each run and each late
 * notice. Next-frame commands run on the next Process, and timed commands run once their time is
 * reached. A late command is told before it runs. Recorded commands run only through playback.
 */
using System.Collections.Generic;
using Xunit;
using Zalrafen.Remoting2.Scheduling;

namespace Zalrafen.Tests
{
    public class SchedulingTests
    {
        /// <summary>
        /// Logs run@time when executed and late n when told it is n late, so one list shows both
        /// and their order.
        /// </summary>
        class Cmd : ScheduledCommand
        {
            public readonly List<string> Log;
            public Cmd(ulong time, List<string> log) : base(time, false) { Log = log; }
            protected override void ExecuteCommand(ulong time, ISchedulerCallbacks cb) { Log.Add("run@" + time); }
            public override void NotifyLateExecution(ulong latency) { Log.Add("late " + latency); }
        }

        [Fact]
        public void NextFrameWaitsForProcessAndLateCommandIsTold()
        {
            var log = new List<string>();
            var s = new Scheduler();
            // Insert hands back a nonzero id for the NEXTFRAME command and does not run it yet.
            s.Insert(new Cmd(ScheduledCommand.NEXTFRAME, log), true, out uint id);
            Assert.NotEqual(0u, id);
            Assert.Empty(log);                       // the main thread did not run it
            s.Process(7);
            Assert.Equal(new[] { "run@7" }, log);

            log.Clear();
            s.Insert(new Cmd(10, log), false, out _);
            // Not yet due at 9.
            s.Process(9);
            Assert.Empty(log);
            s.Process(10);
            Assert.Equal(new[] { "run@10" }, log);   // on time: no late notice
        }

        [Fact]
        public void CommandLateWithinTheMaximumLatencyRunsAndIsTold()
        {
            var log = new List<string>();
            // The second argument sets the maximum latency; a command 2 late, within 5, still
            // runs.
            var s = new Scheduler(null, 5);
            s.Insert(new Cmd(10, log), false, out _);
            s.Process(12);
            // The late notice comes before the run, and the run gets the current time 12, not 10.
            Assert.Equal(new[] { "late 2", "run@12" }, log);
        }

        [Fact]
        public void RecordedCommandsPlayBackAtTheirTimesUntilStopped()
        {
            var log = new List<string>();
            var s = new Scheduler();
            s.StartCommandRecording();
            // With preview off, commands inserted while recording are stored and not run.
            s.PreviewRecordedCommands(false);
            s.Insert(new Cmd(5, log), false, out _);
            s.Insert(new Cmd(8, log), false, out _);
            s.StopCommandRecording();
            s.Process(10);
            Assert.Empty(log);                       // held back while recording without preview

            s.StartCommandPlayback();
            // Playback runs each recorded command at its own time.
            s.Process(5);
            Assert.Equal(new[] { "run@5" }, log);
            // Stopping playback also discards the command still due at 8.
            s.StopCommandPlayback();
            s.Process(8);
            Assert.Equal(new[] { "run@5" }, log);    // the rest of the playback was dropped

            // With the recording cleared, a new playback has nothing to run.
            s.ClearRecordedCommands();
            s.StartCommandPlayback();
            s.Process(20);
            Assert.Equal(new[] { "run@5" }, log);
        }
    }
}
