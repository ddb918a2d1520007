/*
 * Edits a Schedule built from TestHost.CommandNames and checks two things: the item order, printed
 * by Layout as type names, and the ChangeAction of each ScheduleChanged event gathered in
 * _changes. xUnit builds a new instance for every test, so each test starts empty.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.Helpers;
using Xunit;
using static Scheduler.Helpers.SchedulerChangedEventArgs;
using ItemType = Scheduler.Schedule.ScheduleItemType;

namespace Scheduler.Tests
{
    public class ScheduleEditingTests
    {
        private readonly Schedule _schedule = new Schedule(false, TestHost.CommandNames);
        private readonly List<ChangeAction> _changes = new List<ChangeAction>();

        public ScheduleEditingTests()
        {
            _schedule.ScheduleChanged += (sender, e) => _changes.Add(e.Action);
        }

        private string Layout()
        {
            return string.Join(" ", _schedule.ScheduleItems.Select(item => item.GetType().Name));
        }

        [Fact]
        public void AddAndInsertAfterPlaceEachItemTypeAndReportAnItemChange()
        {
            _schedule.Add(ItemType.Command);
            _schedule.Add(ItemType.ForLoop);
            _schedule.Add(ItemType.MemoryBank);
            // Traced: the Adds give [Cmd, Begin, End, Dc], and a Cmd after 1 gives [Cmd, Begin,
            // Cmd, End, Dc]. A DcItem after 0 then gives [Cmd, Dc, Begin, Cmd, End, Dc], and a
            // loop after the Begin at 2 nests a new Begin/End pair there.
            _schedule.InsertAfter(ItemType.Command, 1);
            _schedule.InsertAfter(ItemType.MemoryBank, 0);
            _schedule.InsertAfter(ItemType.ForLoop, 2);
            // Index 8 is past the last of eight items, so nothing is inserted and no event is
            // raised; seven calls therefore give six changes.
            _schedule.InsertAfter(ItemType.Command, 8);

            Assert.Equal("CmdItem DcItem BeginForItem BeginForItem EndForItem CmdItem EndForItem DcItem", Layout());
            Assert.Equal(Enumerable.Repeat(ChangeAction.Item, 6), _changes);
            Assert.Equal("Reset", ((CmdItem)_schedule.ScheduleItems.First()).CmdName);
        }

        [Fact]
        public void RemovingEitherEndOfALoopRemovesItsOwnPartner()
        {
            _schedule.Add(ItemType.ForLoop);
            _schedule.InsertAfter(ItemType.ForLoop, 0);
            // Gives [Begin, Begin, Cmd, End, End]. Removing the outer Begin at 0 also takes the
            // End at 4, and then removing the End at 2 takes the Begin at 0.
            _schedule.InsertAfter(ItemType.Command, 1);

            _schedule.Remove(0);
            Assert.Equal("BeginForItem CmdItem EndForItem", Layout());

            _schedule.Remove(2);
            Assert.Equal("CmdItem", Layout());
            Assert.Equal(new[] { ChangeAction.Reset, ChangeAction.Reset }, _changes.Skip(3));
        }

        [Fact]
        public void MovesSwapNeighboursButNeverALoopStartWithItsEnd()
        {
            _schedule.Add(ItemType.Command);
            _schedule.Add(ItemType.ForLoop);

            // With [Cmd, Begin, End], all four moves are refused: a Begin may not pass its own
            // End, the first item cannot go up and the last cannot go down. None of them raises an
            // event.
            _schedule.MoveDownTheList(1);
            _schedule.MoveUpTheList(2);
            _schedule.MoveUpTheList(0);
            _schedule.MoveDownTheList(2);
            Assert.Equal("CmdItem BeginForItem EndForItem", Layout());
            Assert.Equal(2, _changes.Count);

            _schedule.MoveUpTheList(1);
            Assert.Equal("BeginForItem CmdItem EndForItem", Layout());
            _schedule.MoveDownTheList(0);
            Assert.Equal("CmdItem BeginForItem EndForItem", Layout());
            Assert.Equal(new[] { ChangeAction.MoveUp, ChangeAction.MoveDown }, _changes.Skip(2));
        }

        [Fact]
        public void ClearAllEmptiesTheScheduleOnceAndChangedItemsLoseTheirResponse()
        {
            _schedule.Add(ItemType.Command);
            var item = (CmdItem)_schedule.ScheduleItems.First();
            object changed = null;
            _schedule.ScheduleItemChanged += (sender, e) => changed = sender;
            item.Response = "01";

            // Changing the command id empties the recorded Response, and ScheduleItemChanged names
            // the item as sender.
            item.CmdId = 1;
            Assert.Equal(string.Empty, item.Response);
            Assert.Same(item, changed);

            _schedule.ClearAll();
            // A second ClearAll on an empty schedule raises nothing, and the item edits above
            // added no entry to _changes.
            _schedule.ClearAll();
            Assert.Empty(_schedule.ScheduleItems);
            Assert.Equal(new[] { ChangeAction.Item, ChangeAction.Reset }, _changes);
        }
    }
}
