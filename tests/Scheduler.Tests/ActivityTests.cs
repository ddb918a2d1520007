using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ActivitiesInterface;
using CommLayer;
using CommLayerInterface;
using Scheduler.Activity;
using ScheduleExample;
using Xunit;

namespace Scheduler.Tests
{
    public class ActivityTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the log starts empty every time.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// The schedule holds query 2 with data 171, which fits one byte, 0xAB, and command 1. The
        /// extension decides which loader the file handler later picks.
        /// </summary>
        private static string SaveQueryAndCommand(string extension)
        {
            return TestHost.Save(TestHost.NewSchedule(new CmdItem { CmdId = 2, Data = "171" }, new CmdItem { CmdId = 1, Data = "5" }), extension);
        }

        /// <summary>
        /// Load, check and execute, each reset and then run, as the example host runs them.
        /// </summary>
        private List<bool> LoadCheckAndExecute(ScheduleContent content)
        {
            // Load and check must each finish exactly once and successfully. Only the execute
            // step's finishes are returned, so callers can check that it finishes once.
            Assert.Equal(new[] { true }, TestHost.RunStep(new LoadScheduleFileActivity(content, false), _log));
            Assert.Equal(new[] { true }, TestHost.RunStep(new CheckSchedulerActivity(content, false), _log));
            return TestHost.RunStep(new ExecuteScheduleActivity(content, false), _log);
        }

        [Fact]
        public void TheLoadStepHandsOnBothSchedules()
        {
            var content = TestHost.NewContent(SaveQueryAndCommand(".xml"), SaveQueryAndCommand(".mos"));

            Assert.Equal(new[] { true }, TestHost.RunStep(new LoadScheduleFileActivity(content, false), _log));

            // The keys are asserted in enumeration order, single-shot first, so this relies on the
            // load step adding that schedule before the recurring one.
            Assert.Equal(new[] { ScheduleFileTypes.SingleShot, ScheduleFileTypes.Schedule }, content.Schedules.Keys);
            // The saved item carries only CmdId 2, so the name "ReadVersion" has to come from the
            // command table's row 2.
            Assert.Equal("ReadVersion", ((CmdItem)content.Schedules[ScheduleFileTypes.SingleShot].ScheduleItems.First.Value).CmdName);
        }

        [Fact]
        public void ARecurringFileThatIsNoScheduleFailsTheLoadWithAFormatError()
        {
            string path = TestHost.TempFile(".xml");
            File.WriteAllText(path, "not a schedule");
            var content = TestHost.NewContent(path);

            Assert.Equal(new[] { false }, TestHost.RunStep(new LoadScheduleFileActivity(content, false), _log));

            // Text that is not a schedule gives FormatError and a single log line.
            Assert.Equal(ExitCode.FormatError, content.LastExitCode);
            Assert.StartsWith("Loading the schedule file has failed: ", Assert.Single(_log));
            Assert.Empty(content.Schedules);
        }

        [Fact]
        public void AForeignSingleShotFileFailsTheLoadBeforeTheRecurringOne()
        {
            string path = TestHost.TempFile(".mos");
            File.WriteAllText(path, "not an encrypted schedule");
            var content = TestHost.NewContent(SaveQueryAndCommand(".xml"), path);

            Assert.Equal(new[] { false }, TestHost.RunStep(new LoadScheduleFileActivity(content, false), _log));

            Assert.Equal(Tuple.Create("LoadingSingleShotFile", "E4101: The schedule file could not be loaded."), content.StepAndGuiMessage);
            Assert.Empty(content.Schedules);
        }

        /// <summary>
        /// The endless loop sits in the Sw slot in one case and the Schedule slot in the other. The
        /// single-shot loop with MaxCount 1 must pass, so only the second loop trips the check, and
        /// its slot decides the step reported.
        /// </summary>
        [Theory]
        [InlineData(ScheduleFileTypes.Sw, "Warning")]
        [InlineData(ScheduleFileTypes.Schedule, "Failure")]
        public void AnEndlessLoopFailsTheCheck(ScheduleFileTypes type, string step)
        {
            var content = TestHost.NewContent(null);
            content.Schedules = new Dictionary<ScheduleFileTypes, Schedule>
            {
                { ScheduleFileTypes.SingleShot, TestHost.NewSchedule(new BeginForItem { MaxCount = 1 }, new EndForItem()) },
                { type, TestHost.NewSchedule(new BeginForItem(), new EndForItem()) }
            };

            Assert.Equal(new[] { false }, TestHost.RunStep(new CheckSchedulerActivity(content, false), _log));

            Assert.Equal(Tuple.Create(step, "E4102: The schedule has a loop that never ends."), content.StepAndGuiMessage);
            // The message is logged exactly once, with the same prefix as the GUI text.
            Assert.Equal(new[] { "E4102: The schedule has a loop that never ends." }, _log);
        }

        [Fact]
        public void TheExecuteStepLogsQueryResultsInHexAndFinishesOnce()
        {
            var finishes = LoadCheckAndExecute(TestHost.NewContent(SaveQueryAndCommand(".xml")));

            Assert.Equal(new[] { true }, finishes);
            // The SetMode command adds no log line; the query's single byte is logged as hex AB.
            Assert.Equal(new[] { "ReadVersion: OK, data AB" }, _log);
        }

        [Fact]
        public void TheExecuteStepFinishesWithASingleShotFileAlone()
        {
            // A null recurring path with a single-shot file alone is enough to finish
            // successfully.
            var finishes = LoadCheckAndExecute(TestHost.NewContent(null, SaveQueryAndCommand(".mos")));

            Assert.Equal(new[] { true }, finishes);
            Assert.Equal(new[] { "ReadVersion: OK, data AB" }, _log);
        }

        /// <summary>
        /// With output disabled both Stopped reports, the host's from Terminate and the executor
        /// thread's as its loop of writes ends, wait in the handler; enabled again, they race to
        /// finish the step. A rerun after Reset finishes again.
        /// </summary>
        [Fact]
        public void TerminatingARunningStepFinishesItOnceForEachRun()
        {
            var write = new DcItem { ItemType = DcItem.DcItemType.Write, Dc = "1", Field = "0x10", DataSize = 2, Data = "1" };
            // The query logs first, which tells the test the run has started. The write loop
            // allows up to int.MaxValue passes, so in practice it only ends by termination.
            var content = TestHost.NewContent(TestHost.Save(TestHost.NewSchedule(new CmdItem { CmdId = 2 }, new BeginForItem { MaxCount = int.MaxValue }, write, new EndForItem()), ".xml"));
            Assert.Equal(new[] { true }, TestHost.RunStep(new LoadScheduleFileActivity(content, false), _log));
            Assert.Equal(new[] { true }, TestHost.RunStep(new CheckSchedulerActivity(content, false), _log));
            var step = new ExecuteScheduleActivity(content, false);
            var finishes = new List<bool>();
            // Locks are used because these handlers can run on the executor and terminating
            // threads while the test thread reads.
            step.Loggable += (sender, e) => { lock (_log) _log.Add(e.Message); };
            step.Finished += (sender, e) => { lock (finishes) finishes.Add(e.Succeeded); };

            for (int run = 1; run <= 2; run++)
            {
                _log.Clear();
                step.Reset();
                var running = new Thread(step.Run);
                running.Start();
                Assert.True(SpinWait.SpinUntil(() => { lock (_log) return _log.Count > 0; }, TestHost.Patience), "the schedule did not start");
                // Output is turned off before Terminate, so both Stopped reports are held in the
                // handler and race once output is on again.
                content.ScheduleOutputEnabled = false;
                var terminating = new Thread(step.Terminate);
                terminating.Start();
                // Gives Terminate time to report before the reports are released.
                Thread.Sleep(300);
                content.ScheduleOutputEnabled = true;
                Assert.True(running.Join(TestHost.Patience) && terminating.Join(TestHost.Patience));
                // Leaves time for a late second Finished to arrive, so a double finish would make
                // the count too high.
                Thread.Sleep(300);

                // The handlers stay attached across runs, so the count is cumulative: one finish
                // per run.
                Assert.Equal(run, finishes.Count);
            }
        }

        [Fact]
        public void WithBothPathsEmptyTheExecuteStepFinishesOnceUnsuccessfully()
        {
            // With no paths, nothing is loaded, yet the execute step still finishes exactly once,
            // as failed.
            var finishes = LoadCheckAndExecute(TestHost.NewContent(null));

            Assert.Equal(new[] { false }, finishes);
        }

        /// <summary>
        /// The executor refuses to start without a schedule; the step then finishes once, and a
        /// recurring schedule after a refused one-shot schedule is not started.
        /// </summary>
        [Theory]
        [InlineData(ScheduleFileTypes.SingleShot)]
        [InlineData(ScheduleFileTypes.Schedule)]
        public void AScheduleThatCannotStartFinishesTheExecuteStepOnceUnsuccessfully(ScheduleFileTypes missing)
        {
            var content = TestHost.NewContent(null);
            var query = TestHost.NewSchedule(new CmdItem { CmdId = 2, Data = "1" });
            // Set directly, bypassing the load step, with one slot null, to reach the executor's
            // refusal.
            content.Schedules = new Dictionary<ScheduleFileTypes, Schedule>
            {
                { ScheduleFileTypes.SingleShot, missing == ScheduleFileTypes.SingleShot ? null : query },
                { ScheduleFileTypes.Schedule, missing == ScheduleFileTypes.Schedule ? null : query }
            };

            Assert.Equal(new[] { false }, TestHost.RunStep(new ExecuteScheduleActivity(content, false), _log));

            // Exactly one failure line: in the single-shot case, the recurring schedule is never
            // started after the refusal.
            Assert.Equal(new[] { "The schedule file has failed: hj" }, _log);
        }

        /// <summary>
        /// A schedule that the executor stops on an error, here a verify of a container never
        /// written or a link that is not serial, finishes the step as failed.
        /// </summary>
        [Theory]
        [InlineData(CommType.Serial)]
        [InlineData(CommType.Ethernet)]
        public void AScheduleStoppedOnAnErrorFinishesTheExecuteStepUnsuccessfully(CommType link)
        {
            // Nothing writes container 1 field 0x10, so the stub device layer answers the verify's
            // read with Fail.
            var verify = new DcItem { ItemType = DcItem.DcItemType.Verify, Dc = "1", Field = "0x10" };
            var content = TestHost.NewContent(TestHost.Save(TestHost.NewSchedule(new CmdItem { CmdId = 2 }, verify), ".xml"));
            ((CommunicationManager)content.CommunicationManager).CurrentCommType = link;

            Assert.Equal(new[] { false }, LoadCheckAndExecute(content));
        }

        [Fact]
        public void TheExecuteStepFinishesWithBothFiles()
        {
            // Two XML files run one after the other; the step finishes once, successfully.
            var finishes = LoadCheckAndExecute(TestHost.NewContent(SaveQueryAndCommand(".xml"), SaveQueryAndCommand(".xml")));

            Assert.Equal(new[] { true }, finishes);
        }
    }
}
