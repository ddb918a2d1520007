/*
 * Keeps an ordered schedule of command items, memory bank items and paired loop begin and end
 * markers in a linked list, and raises ScheduleChanged after each add, insert, remove, clear or
 * move. Items added through the add helpers or the private ScheduleItems setter get the item
 * PropertyChanged handler, which clears that item's response and re-raises the change as
 * ScheduleItemChanged. Remove and ClearAll take the handler off again. XML serialization goes
 * through the Items array and the FileVersion attribute. After loading, Upgrade,
 * ParseMemoryBankDetails and UpdateCommandNames can bring the loaded version number, memory bank
 * flags and command names into line with this instance's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Scheduler.Helpers;
using Traceability;

namespace Scheduler
{
    public class Schedule
    {
        #region Private Constants ...
        /// <summary>
        /// Version written into FileVersion by the constructor; Upgrade accepts files up to this
        /// number and stamps it onto versions 0 to 2.
        /// </summary>
        private const int SCHEDULE_VERSION = 4;
        #endregion

        #region Private Data Members ...
        /// <summary>
        /// Single backing list; the position of each node is the index used by every public
        /// index-based method.
        /// </summary>
        private LinkedList<ScheduleItem> _items = new LinkedList<ScheduleItem>();
        private bool _showMemoryBankDetails;
        #endregion

        #region Events ...
        /// <summary>
        /// Raised with the schedule as sender: ChangeAction.Item after Add or InsertAfter, Reset
        /// after Remove or a non-empty ClearAll, and MoveUp or MoveDown after a successful move.
        /// </summary>
        public event EventHandler<SchedulerChangedEventArgs> ScheduleChanged;
        /// <summary>
        /// Raised with the changed item itself as sender, not the schedule.
        /// </summary>
        public event EventHandler ScheduleItemChanged;

        /// <summary>
        /// Scheduler Item types
        /// </summary>
        public enum ScheduleItemType
        {
            Command,
            MemoryBank,
            ForLoop
        }
        #endregion

        #region Properties ...

        [XmlIgnore]
        public Dictionary<int, string> CommandsDictionary { get; set; }

        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                // Uses & rather than && so every item's IsValid runs even after one returns false;
                // an empty schedule is valid.
                return _items.Aggregate(true, (current, item) => current & item.IsValid());
            }
        }

        [XmlIgnore]
        public LinkedList<ScheduleItem> ScheduleItems
        {
            get { return _items; }
            private set
            {
                // ClearAll still sees the old list here, so the old items lose the handler and a
                // Reset event fires before the new list is swapped in.
                ClearAll();
                _items = value;

                // Subscribe item changed event on all items
                foreach (var item in _items)
                {
                    item.PropertyChanged += OnItemChanged;
                }
            }
        }

        /// <summary>
        /// Setting this does not touch existing memory bank items; ParseMemoryBankDetails copies
        /// the value onto them, and AddMemoryBank applies it to new ones.
        /// </summary>
        [XmlIgnore]
        public bool ShowMemoryBankDetails
        {
            get { return _showMemoryBankDetails; }
            set { _showMemoryBankDetails = value; }
        }
        #endregion

        public Schedule()
        {
            // New schedules are stamped with the current version, so a deserialized file keeps
            // this value only if it has no ScheduleVersion attribute.
            FileVersion = SCHEDULE_VERSION;
        }

        /// <summary>
        /// Add and InsertAfter of a command look up names in commandsDictionary, so it has to
        /// contain the new item's default CmdId.
        /// </summary>
        public Schedule(bool showMemoryBankDetails, Dictionary<int, string> commandsDictionary) : this()
        {
            _showMemoryBankDetails = showMemoryBankDetails;
            CommandsDictionary = commandsDictionary;
        }

        #region Serialize Only Properties
        #region Version 1 (items array and file version)

        [XmlAttribute(AttributeName = "ScheduleVersion")]
        public int FileVersion { get; set; }

        public ScheduleItem[] Items
        {
            // Builds a fresh array on each read, so changing the returned array does not change
            // the schedule.
            get { return _items.ToArray(); }
            set
            {
                // Update scheduleitems from the serialized array
                ScheduleItems = new LinkedList<ScheduleItem>(value);
            }
        }

        #endregion
        #endregion

        #region Public Methods ...

        public void ParseMemoryBankDetails()
        {
            foreach (var item in _items)
            {
                // Each memory bank item gets the current ShowMemoryBankDetails value. No event is
                // raised.
                UpdateShowMemoryBankDetails(item);
            }
        }

        public void UpdateCommandNames()
        {
            foreach (var item in ScheduleItems)
            {
                UpdateCommandName(item);
            }
        }

        public void CleanCommandResponses()
        {
            foreach (var item in ScheduleItems)
            {
                item.Response = String.Empty;
            }
        }

        /// <summary>
        /// Only the version number is changed; the items themselves are not converted.
        /// </summary>
        public void Upgrade()
        {
            switch (FileVersion)
            {
                // Example: a file with ScheduleVersion 1 becomes 4, while 3 and 4 are left
                // unchanged.
                case 0:
                case 1:
                case 2:
                    FileVersion = SCHEDULE_VERSION;
                    break;
                case 3:
                    // Do nothing just fall and return
                    break;
                case 4:
                    break;
                default:
                    // Negative versions and versions above 4 are rejected.
                    throw new InvalidOperationException(SchedulerResources.FileVersionNotSupported);
            }
        }

        public void Add(ScheduleItemType type)
        {
            // Passing Count - 1 makes the add helpers take their append branch; for an empty list
            // this is -1, which still equals Count - 1, so the first item is added with AddLast.
            int index = ScheduleItems.Count - 1;

            switch (type)
            {
                case ScheduleItemType.Command:
                    AddCommand(index);
                    break;

                case ScheduleItemType.MemoryBank:
                    AddMemoryBank(index);
                    break;

                case ScheduleItemType.ForLoop:
                    AddForLoop(index);
                    break;

                default:
                    return;
            }

            // Notify changes to UI
            OnScheduleChanged();
        }

        public void InsertAfter(ScheduleItemType type, int index)
        {
            // An out-of-range index returns quietly and raises no event; a valid index places the
            // new item right after the item at that position.
            if (!IsValidIndex(index)) return;

            switch (type)
            {
                case ScheduleItemType.Command:
                    AddCommand(index);
                    break;

                case ScheduleItemType.MemoryBank:
                    AddMemoryBank(index);
                    break;

                case ScheduleItemType.ForLoop:
                    AddForLoop(index);
                    break;

                default:
                    return;
            }

            // Notify changes to UI
            OnScheduleChanged();
        }

        public void Remove(int index)
        {
            if (!IsValidIndex(index)) return;

            // Get item to delete
            var item = ScheduleItems.ElementAt(index);

            // Unsubscribe from item changed event
            item.PropertyChanged -= OnItemChanged;

            // If it's a loop item, remove its matching loop item too
            if (item is BeginForItem)
            {
                // The partner marker is found by nesting depth, so removing one end of an outer
                // loop leaves any inner loop pairs in place.
                var loop = FindLoopEnd(item as BeginForItem);
                loop.PropertyChanged -= OnItemChanged;
                ScheduleItems.Remove(loop);
            }
            else if (item is EndForItem)
            {
                var loop = FindLoopBegin(item as EndForItem);
                loop.PropertyChanged -= OnItemChanged;
                ScheduleItems.Remove(loop);
            }

            // Remove item from list
            ScheduleItems.Remove(item);

            // Notify changes to UI
            OnScheduleReset();
        }

        public void ClearAll()
        {
            // An empty list raises no Reset event.
            if (ScheduleItems.Count > 0)
            {
                foreach (var item in ScheduleItems)
                {
                    // Unsubscribe from item changed event
                    item.PropertyChanged -= OnItemChanged;
                }
                ScheduleItems.Clear();
                OnScheduleReset();
            }
        }

        public void MoveUpTheList(int index)
        {
            if (!IsValidIndex(index))
            {
                return;
            }

            // The first item cannot move up; this returns before the previous node is read.
            if (index == 0)
            {
                return;
            }

            // The node is found again with Find, which matches by value and returns the first
            // matching node.
            var scheduleItem = ScheduleItems.ElementAt(index);
            LinkedListNode<ScheduleItem> linkedListNode;
            var itemNode = ScheduleItems.Find(scheduleItem);

            linkedListNode = itemNode.Previous;

            if (linkedListNode == null)
            {
                throw new ArgumentNullException(SchedulerResources.MoveUpTheListErrorMsg);
            }

            // Check for forloop intersection
            if (!IsLoopIntersectionValid(linkedListNode.Value, scheduleItem))
            {
                return;
            }

            // Removing and re-adding before the former previous node swaps the two neighbours.
            ScheduleItems.Remove(scheduleItem);
            ScheduleItems.AddBefore(linkedListNode, scheduleItem);

            OnListMoveUp();
        }

        public void MoveDownTheList(int index)
        {
            LinkedListNode<ScheduleItem> linkedListNode;
            if (!IsValidIndex(index))
            {
                return;
            }

            // The last item cannot move down.
            if (index == ScheduleItems.Count - 1)
            {
                return;
            }

            ScheduleItem scheduleItem = ScheduleItems.ElementAt(index);
            ScheduleItem item;

            var itemNode = ScheduleItems.Find(scheduleItem);
            linkedListNode = itemNode.Next;
            if (linkedListNode == null)
            {
                throw new ArgumentNullException(SchedulerResources.MoveUpTheListErrorMsg);
            }

            item = linkedListNode.Value;

            // Check for forloop intersection
            if (!IsLoopIntersectionValid(scheduleItem, item)) return;

            // Re-adding after the former next node swaps the item with its successor.
            ScheduleItems.Remove(scheduleItem);
            ScheduleItems.AddAfter(linkedListNode, scheduleItem);
            OnListMoveDown();
        }
        #endregion
        
        #region Private Methods ...
        /// <summary>
        /// AddCommand, AddMemoryBank and AddForLoop share the rule that index is the position to
        /// insert after, and index Count - 1 means append.
        /// </summary>
        private void AddCommand(int index)
        {
            var item = new CmdItem();

            // Update command description
            item.CmdName = CommandsDictionary[item.CmdId];

            // Example: with 3 items, index 2 appends, and index 0 inserts between the first and
            // second item.
            if (index == ScheduleItems.Count - 1)
            {
                ScheduleItems.AddLast(item);
            }
            else
            {
                var originalItem = ScheduleItems.ElementAt(index);
                var node = ScheduleItems.Find(originalItem);
                ScheduleItems.AddAfter(node, item);
            }

            // Subscribe to changed event
            item.PropertyChanged += OnItemChanged;
        }

        private void AddMemoryBank(int index)
        {
            DcItem item = new DcItem();

            // Ensure show memory bank details if set
            item.ShowMemoryBankDetails = ShowMemoryBankDetails;

            if (index == ScheduleItems.Count - 1)
            {
                ScheduleItems.AddLast(item);
            }
            else
            {
                ScheduleItem originalItem = ScheduleItems.ElementAt(index);
                var node = ScheduleItems.Find(originalItem);

                ScheduleItems.AddAfter(node, item);
            }

            // Subscribe to changed event
            item.PropertyChanged += OnItemChanged;
        }

        private void AddForLoop(int index)
        {
            BeginForItem beginLoop = new BeginForItem();
            EndForItem endLoop = new EndForItem();

            // Begin and end are always inserted next to each other, so a new loop starts empty and
            // the list stays balanced.
            if (index == ScheduleItems.Count - 1)
            {
                ScheduleItems.AddLast(beginLoop);
                ScheduleItems.AddLast(endLoop);
            }
            else
            {
                var originalItem = ScheduleItems.ElementAt(index);
                var node = ScheduleItems.Find(originalItem);

                // AddAfter returns the begin node, which anchors the end marker directly behind
                // it.
                var lastNode = ScheduleItems.AddAfter(node, beginLoop);
                ScheduleItems.AddAfter(lastNode, endLoop);
            }

            // Subscribe to changed events
            beginLoop.PropertyChanged += OnItemChanged;
            endLoop.PropertyChanged += OnItemChanged;
        }

        /// <summary>
        /// Cleans command response on change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnItemChanged(Object sender, EventArgs e)
        {
            //Clear response
            ((ScheduleItem)sender).Response = String.Empty;

            // Notify changes to UI
            OnItemChanged(sender);
        }

        /// <summary>
        /// Default "Scheduler Changed" implementation
        /// </summary>
        void OnScheduleChanged()
        {
            // The null-conditional invoke skips raising when nobody has subscribed.
            ScheduleChanged?.Invoke(this,
                new SchedulerChangedEventArgs(SchedulerChangedEventArgs.ChangeAction.Item));
        }

        /// <summary>
        /// Raises the "Item Changed" event for the changed item
        /// </summary>
        /// <param name="changedItem"></param>
        void OnItemChanged(object changedItem)
        {
            // A new EventArgs instance is created on each call; subscribers identify the item
            // through the sender.
            ScheduleItemChanged?.Invoke(changedItem, new EventArgs());
        }

        /// <summary>
        /// Default "Item removed" implementation
        /// </summary>
        void OnScheduleReset()
        {
            ScheduleChanged?.Invoke(this,
                new SchedulerChangedEventArgs(SchedulerChangedEventArgs.ChangeAction.Reset));
        }

        void OnListMoveUp()
        {
            ScheduleChanged?.Invoke(this,
                new SchedulerChangedEventArgs(SchedulerChangedEventArgs.ChangeAction.MoveUp));
        }

        void OnListMoveDown()
        {
            ScheduleChanged?.Invoke(this,
                new SchedulerChangedEventArgs(SchedulerChangedEventArgs.ChangeAction.MoveDown));
        }

        /// <summary>
        /// Check of index is valid
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private bool IsValidIndex(int index)
        {
            // Valid positions run from 0 to Count - 1; an empty list has none.
            return (index < ScheduleItems.Count && index >= 0);
        }

        /// <summary>
        /// Finds the beginning of the loop that matches the given loop end
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private ScheduleItem FindLoopBegin(EndForItem item)
        {
            // Walks backwards from the end marker, counting end markers passed as open nested
            // loops that need their own begin first.
            var endLoopNode = ScheduleItems.Find(item);

            var node = endLoopNode.Previous;
            if (node == null)
            {
                throw new ArgumentNullException(SchedulerResources.OnForLoopChangedErrorMsg);
            }

            // Example: for B1, B2, C, E2, E1 and item E1, E2 raises the count to 1, B2 lowers it
            // to 0 without matching, and B1 is returned.
            int nestedLoops = 0;
            // The loop stops only on a begin marker met when no nested loop is still open.
            while (!(node.Value is BeginForItem) || nestedLoops != 0)
            {
                if (node.Value is BeginForItem)
                {
                    nestedLoops -= 1;
                }
                if (node.Value is EndForItem)
                {
                    nestedLoops++;
                }

                node = node.Previous;
                if (node == null)
                {
                    // Running past the head means the end marker has no matching begin.
                    throw new ArgumentNullException(SchedulerResources.OnForLoopChangedErrorMsg);
                }
            }

            return node.Value;
        }

        /// <summary>
        /// Finds the end of the loop that matches the given loop beginning
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private ScheduleItem FindLoopEnd(BeginForItem item)
        {
            // Mirror of FindLoopBegin: walks forwards, with begin markers raising the nesting
            // count and end markers lowering it.
            var beginLoopNode = ScheduleItems.Find(item);

            var node = beginLoopNode.Next;
            if (node == null)
            {
                throw new ArgumentNullException(SchedulerResources.OnBeginForLoopChangedErrorMsg);
            }

            int nestedLoops = 0;
            // Example: for B1, B2, E2, E1 and item B1, B2 raises the count to 1, E2 lowers it to 0
            // without matching, and E1 is returned.
            while (!(node.Value is EndForItem) || nestedLoops != 0)
            {
                if (node.Value is BeginForItem)
                {
                    nestedLoops++;
                }
                if (node.Value is EndForItem)
                {
                    nestedLoops -= 1;
                }

                node = node.Next;
                if (node == null)
                {
                    // Running past the tail means the begin marker has no matching end.
                    throw new ArgumentOutOfRangeException(SchedulerResources.OnBeginForLoopChangedErrorMsg);
                }
            }

            return node.Value;
        }

        /// <summary>
        /// Check for forloop intersection
        /// </summary>
        /// <param name="firstItem"></param>
        /// <param name="secondItem"></param>
        /// <returns></returns>
        private bool IsLoopIntersectionValid(ScheduleItem firstItem, ScheduleItem secondItem)
        {
            // Callers pass the upper item first, so this stops a move that would swap a begin
            // marker with the end marker directly below it. Such a pair is always a matching empty
            // loop, and swapping it would put the end before the begin.
            if ((firstItem is BeginForItem) && (secondItem is EndForItem))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update memory bank ShowDetails flag
        /// </summary>
        /// <param name="scheduleItem"></param>
        private void UpdateShowMemoryBankDetails(ScheduleItem scheduleItem)
        {
            // Items other than memory banks are skipped.
            var memoryBank = scheduleItem as DcItem;
            if (memoryBank != null)
            {
                memoryBank.ShowMemoryBankDetails = _showMemoryBankDetails;
            }
        }

        /// <summary>
        /// Update command item commands name
        /// </summary>
        /// <param name="scheduleItem"></param>
        private void UpdateCommandName(ScheduleItem scheduleItem)
        {
            // Items other than commands are left unchanged.
            var command = scheduleItem as CmdItem;
            if (command == null)
            {
                return;
            }

            // Command ids missing from the dictionary keep their current name, whereas AddCommand
            // indexes the dictionary directly and throws for a missing id.
            if (CommandsDictionary.ContainsKey(command.CmdId))
                command.CmdName = CommandsDictionary[command.CmdId];
        }
        #endregion
    }
}
