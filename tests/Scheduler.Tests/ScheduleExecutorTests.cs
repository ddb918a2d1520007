/*
 * Runs schedules through a ScheduleExecutor wired to the link from TestHost.NewLink and checks
 * what its events report. Run hands the executor a schedule and starts it at the root of the
 * serial network layout. It then blocks until a ScheduleStateChanged handler sees the Stopped
 * state, with TestHost.Patience as the limit. Executed items and error messages are gathered under
 * locks, since the run goes on on the executor thread. The last tests check the command catalogue
 * the executor reads from the link, and its empty answers when it is built without one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommLayer;
using CommLayerInterface;
using DeviceLayerInterface;
using Traceability;
using Xunit;
using DcType = Scheduler.DcItem.DcItemType;

namespace Scheduler.Tests
{
    public class ScheduleExecutorTests
    {
        private readonly CommunicationManager _link = TestHost.NewLink();
        private readonly ScheduleExecutor _executor;
        private readonly List<ScheduleItemExecutedEventArgs> _executed = new List<ScheduleItemExecutedEventArgs>();
        private readonly List<string> _errors = new List<string>();
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();

        public ScheduleExecutorTests()
        {
            _executor = new ScheduleExecutor(_link, new DeviceLayer(), new NullTraceabilityController());
            _executor.ScheduleItemExecuted += (sender, e) => { lock (_executed) _executed.Add(e); };
            _executor.ScheduleErrorMessage += (sender, e) => { lock (_errors) _errors.Add(e.Message); };
            _executor.ScheduleStateChanged += (sender, e) =>
            {
                if (_executor.State == ScheduleExecutorState.Stopped) _stopped.Set();
            };
        }

        private void Run(params ScheduleItem[] items)
        {
            _executor.Schedule = TestHost.NewSchedule(items);
            _executor.Start(_link.GetNetworkLayout(CommType.Serial).Root);
            Assert.True(_stopped.Wait(TestHost.Patience), "the schedule did not stop");
        }

        private static DcItem Dc(DcType type, string dc, string field, string data = "0")
        {
            return new DcItem { ItemType = type, Dc = dc, Field = field, DataSize = 2, Data = data, TimeOut = 0 };
        }

        [Fact]
        public void CommandsAreSentAndTheirAnswersRecorded()
        {
            var known = new CmdItem { CmdId = 1, Data = "1,2" };
            var unknown = new CmdItem { CmdId = 9 };

            Run(known, unknown);

            // Command 1, sent with bytes 1 and 2, has its answer stored as hyphen-separated hex.
            // The unknown id 9 leaves Response null but is still reported, with
            // Result.NotImplemented and no error message.
            Assert.Equal("01-02", known.Response);
            Assert.Null(unknown.Response);
            Assert.Equal(2, _executed.Count);
            Assert.Equal(("Command", "SetMode", 1, Result.Ok), (_executed[0].CmdType, _executed[0].CmdName, _executed[0].CmdId, _executed[0].Result));
            Assert.Equal(new byte[] { 1, 2 }, _executed[0].Data);
            Assert.Equal(Result.NotImplemented, _executed[1].Result);
            Assert.Empty(_errors);
        }

        [Fact]
        public void DataContainersAreWrittenVerifiedCopiedAndRead()
        {
            var read = Dc(DcType.Read, "2", "0x20");

            Run(Dc(DcType.Write, "1", "0x10", "1,2"),
                Dc(DcType.Verify, "1", "0x10", "1,2"),
                new DcItem { ItemType = DcType.Copy, Dc = "1", Field = "0x10", ToDc = "2", ToField = "0x20" },
                read);

            // Write, Verify and Copy report no ScheduleItemExecuted event; only the Read does. It
            // finds the bytes copied from field 0x10 of container 1 into field 0x20 of container
            // 2.
            Assert.Empty(_errors);
            Assert.Equal("01-02", read.Response);
            var answer = Assert.Single(_executed);
            Assert.Equal(("Read Data Container", "2", Result.Ok), (answer.CmdType, answer.CmdName, answer.Result));
        }

        [Fact]
        public void LoopsRunTheirBodyMaxCountTimesAndNestedLoopsMultiply()
        {
            var outer = new BeginForItem { MaxCount = 2 };

            Run(new BeginForItem { MaxCount = 3 }, new CmdItem { CmdId = 0, TimeOut = 0 }, new EndForItem(),
                outer, new BeginForItem { MaxCount = 3 }, new CmdItem { CmdId = 1, TimeOut = 0 }, new EndForItem(), new EndForItem());

            // The first loop runs its command 3 times, and the nested loops give 2 * 3 = 6 runs.
            // The outer counter is back to 0 once the run ends.
            Assert.Equal(3, _executed.FindAll(e => e.CmdId == 0).Count);
            Assert.Equal(6, _executed.FindAll(e => e.CmdId == 1).Count);
            Assert.Equal(0, outer.CurrCount);
        }

        [Fact]
        public void ANonSerialLinkStopsTheRunBeforeItsFirstCommand()
        {
            // The link is switched off serial while Run still starts from the serial layout root.
            // The run then stops with one error and executes neither command.
            _link.CurrentCommType = CommType.Ethernet;
            int stops = 0;
            _executor.ScheduleStateChanged += (sender, e) =>
            {
                if (_executor.State == ScheduleExecutorState.Stopped) Interlocked.Increment(ref stops);
            };

            Run(new CmdItem { CmdId = 1 }, new CmdItem { CmdId = 0 });
            // The second stop report comes from the executor thread as it ends.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref stops) >= 2, TestHost.Patience));

            Assert.Equal(new[] { "hn" }, _errors);
            Assert.Empty(_executed);
        }

        [Theory]
        [InlineData(DcType.Verify, "0x10", "ik")]
        [InlineData(DcType.Verify, "0x99", "ik")]
        [InlineData(DcType.Copy, "0x99", "he")]
        public void AFailedVerifyOrCopyStopsTheRun(DcType type, string field, string message)
        {
            // Field 0x10 of container 1 holds 1,2 after the write, so verifying 1,3 there fails,
            // as does verifying or copying the unwritten field 0x99. The reported error stops the
            // run before the final command.
            Run(Dc(DcType.Write, "1", "0x10", "1,2"),
                new DcItem { ItemType = type, Dc = "1", Field = field, DataSize = 2, Data = "1,3" },
                new CmdItem { CmdId = 1 });

            Assert.Equal(new[] { message }, _errors);
            Assert.Empty(_executed);
        }

        [Fact]
        public void StartingWithoutAScheduleIsRefused()
        {
            // Nothing has set Schedule on this executor, so Start throws instead of running.
            Assert.Throws<ArgumentException>(() => _executor.Start(_link.GetNetworkLayout(CommType.Serial).Root));
        }

        [Fact]
        public void TheCommandCatalogueComesFromTheLink()
        {
            Assert.Equal(new Dictionary<int, string> { { 0, "Reset" }, { 1, "SetMode" }, { 2, "ReadVersion" }, { 3, "ReadTemperature" } },
                _executor.CommandsDictionary());
            // Ids 2 and 3 make up the Query type in the test link's catalogue.
            Assert.Equal(new[] { 2, 3 }, _executor.GetCommandIds("Query"));
            Assert.Equal(new[] { "Command", "Query" }, _executor.GetTypeList);
            Assert.Equal(new[] { "1" }, _executor.DeviceAddresses());
        }

        [Fact]
        public void WithoutALinkTheCatalogueIsEmpty()
        {
            var executor = new ScheduleExecutor(null, null, null);

            // With no link, CommandsDictionary answers null while the other lookups return empty
            // collections.
            Assert.Null(executor.CommandsDictionary());
            Assert.Empty(executor.GetCommandIds("Query"));
            Assert.Empty(executor.GetTypeList);
            Assert.Empty(executor.DeviceAddresses());
        }
    }
}
