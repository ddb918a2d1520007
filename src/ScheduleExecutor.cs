/*
 * Runs a user-built schedule of command and data-container items against a chosen network node on
 * a background thread and reports results through events. Start either launches the executor
 * thread at once or, when any item writes or copies data, first opens a traceability session and
 * launches it from the session-started callback. The executor walks the item linked list, waits
 * per item, sends commands or data-container requests, and follows BeginFor/EndFor pairs as
 * counted loops. Asynchronous replies are matched to their item through a locked list of
 * transaction ids, so the final state change waits until every tracked reply has arrived or the
 * run ends with none pending. Copy and verify items block the executor on a wait/pulse handoff
 * until their read callback stores the data and releases it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using CommLayer;
using CommLayerInterface;
using DeviceLayerInterface;
using NetworkLayout;
using Traceability;
using Utility;
using static System.String;

namespace Scheduler
{
    public partial class ScheduleExecutor
    {
        #region //fields section
        /// <summary>
        /// Column names read from the commands table of the current communication layer.
        /// </summary>
        private const string CMD_NAME_FIELD_NAME = "CMD_NAME";
        private const string CMD_TYPE_FIELD_NAME = "CMD_TYPE";
        private const string CMD_ID_FIELD_NAME = "CMD_ID";
        /// <summary>
        /// Labels passed to ScheduleItemExecuted listeners and compared in AnalyzeResponse to pick
        /// how a reply is stored.
        /// </summary>
        private const string COMMAND_TYPE = "Command";
        private const string DC_READ_TYPE = "Read Data Container";


        private readonly ICommunicationManager _commManager;
        private readonly IDeviceLayer _devLayer;
        private readonly ITraceabilityController _traceability;
        private readonly WaitPulse _waitPulse;


        /// <summary>
        /// Pending replies, each tied to the item that was selected when its transaction id
        /// arrived; the list itself is the lock object for every access.
        /// </summary>
        private readonly ICollection<TransactionIdData> _transactionsList;

        private NetworkNode _selectedNode;
        private LinkedListNode<ScheduleItem> _selectedItem;
        /// <summary>
        /// Written by the caller's thread through Stop, Pause and Resume and by read callbacks, and
        /// polled by the executor thread.
        /// </summary>
        private bool _running;
        private bool _paused;

        /// <summary>
        /// Handed from the copy or verify read callback to the executor thread, which waits on
        /// _waitPulse before using them.
        /// </summary>
        private byte[] _dataToCopy;
        private byte[] _dataToVerify;

        #endregion
        #region //properties section
        public Schedule Schedule { get; set; }

        #region // Events
        public event EventHandler SelectedItemChanged;
        public event EventHandler<ScheduleStoppedEventArgs> ScheduleErrorMessage;
        public event EventHandler ScheduleStateChanged;
        public event EventHandler<ScheduleItemExecutedEventArgs> ScheduleItemExecuted;
        #endregion

        public ScheduleExecutorState State
        {
            get
            {
                // Paused wins over running, and a paused but not running executor still reports
                // Paused.
                if (_running)
                    if (!_paused)
                        return ScheduleExecutorState.Started;
                if (_paused)
                    return ScheduleExecutorState.Paused;
                return ScheduleExecutorState.Stopped;
            }
        }


        public ScheduleItem CurrentSelectedItem
        {
            get
            {
                var selectedItem = _selectedItem;
                if (selectedItem == null) return null;
                return selectedItem.Value;
            }
        }


        /// <summary>
        /// Writes are ignored unless the executor is running, so after a stop the last selected
        /// node stays in place rather than being cleared.
        /// </summary>
        private LinkedListNode<ScheduleItem> SelectedItemNode
        {
            get { return _selectedItem; }
            set
            {
                if (_running)
                {
                    _selectedItem = value;
                    OnSelectedItemChanged();
                }
            }
        }

        /// <summary>
        /// True only when no reply is still pending and the executor loop has ended; used to send
        /// the last state change from whichever side finishes second.
        /// </summary>
        private bool IsExecutionCompleted
        {
            get
            {
                lock (_transactionsList)
                {
                    if (_transactionsList.Count > 0) return false;
                    return _running == false;
                }
            }
        }


        public Commands GetCommands
        {
            get
            {
                // Null when there is no manager or no current communication layer.
                return _commManager == null ? null : _commManager.GetCurrentCommunicationLayer == null ? null : _commManager.GetCurrentCommunicationLayer.GetCommands();
            }
        }


        public List<string> GetTypeList
        {
            get
            {
                var commands = GetCommands;
                if (commands == null) return new List<string>();
                // Distinct CMD_TYPE values of the commands table, in the order the grouping first
                // meets them; empty when no commands are available.
                return (from c in commands.CommandsTable.AsEnumerable() group c by c.Field<string>(CMD_TYPE_FIELD_NAME) into g select g.Key).ToList();
            }
        }


        public IEnumerable<string> DeviceAddresses()
        {
            // Falls back to an empty list both when no layer exists and when the layer returns
            // null.
            var commLayer = _commManager == null ? null : _commManager.GetCurrentCommunicationLayer;
            List<string> result = commLayer != null ? commLayer.DeviceAddresses() : null;
            if (result == null)
                result = new List<string>();
            return result;
        }
        #endregion//properties section



        #region //utilities section


        /// <summary>
        /// Throws when no schedule is set; an invalid schedule is reported through
        /// ScheduleErrorMessage and nothing runs.
        /// </summary>
        public void Start(NetworkNode selectedNode)
        {
            if (Schedule != null)
            {
                _selectedNode = selectedNode;
                if (Schedule.IsValid)
                {
                    // Writes and copies go through a traceability session, so execution is
                    // deferred until OnSessionStarted fires.
                    if (Schedule.ScheduleItems.OfType<DcItem>().Any(item => item.ItemType == DcItem.DcItemType.Write || item.ItemType == DcItem.DcItemType.Copy))
                    {
                        _traceability.SessionStarted += OnSessionStarted;
                        _traceability.StartSession(_devLayer.SelectedDevice, TraceabilityProgrammerType.Scheduler, false);
                    }
                    else
                    {
                        var t = new Thread(() => StartScheduleExecution(Schedule));
                        t.Name = "Schedule Executor";
                        t.Start();
                    }
                } else ScheduleStopped(SchedulerResources.hh);
            }
            else throw new ArgumentException(SchedulerResources.hj);
        }


        /// <summary>
        /// The executor thread notices the cleared flag only after the current item, or inside a
        /// start-time wait.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _paused = false;
            StateChanged();
        }


        /// <summary>
        /// Takes effect between items: the executor finishes the current item, then sleeps in 1 ms
        /// steps until resumed or stopped.
        /// </summary>
        public void Pause()
        {
            _paused = true;
            StateChanged();
        }


        public void Resume()
        {
            _paused = false;
            StateChanged();
        }


        /// <summary>
        /// Returns null, not an empty dictionary, when no commands are available; a repeated CMD_ID
        /// would make Add throw.
        /// </summary>
        public Dictionary<int, string> CommandsDictionary()
        {
            var commands = GetCommands;
            if (commands == null) return null;
            Dictionary<int, string> dictionary = new Dictionary<int, string>();
            foreach (DataRow row in commands.CommandsTable.Rows)
                dictionary.Add((int)row[CMD_ID_FIELD_NAME], (string)row[CMD_NAME_FIELD_NAME]);

            return dictionary;
        }


        /// <summary>
        /// Ids of every command row whose CMD_TYPE equals the given type exactly; empty when no
        /// commands are available.
        /// </summary>
        public IEnumerable<int> GetCommandIds(string type)
        {
            var commands = GetCommands;
            if (commands == null) return new List<int>();
            return (from c in commands.CommandsTable.AsEnumerable()
                    where c.Field<string>(CMD_TYPE_FIELD_NAME) == type
                    select new { id = c.Field<int>(CMD_ID_FIELD_NAME) }).Select(c => c.id).ToList();
        }
        #endregion


        #region //executions methods section
        /// <summary>
        /// Looks up and later removes the transaction under the lock but analyses it outside, so
        /// event handlers run without holding the list.
        /// </summary>
        private void HandleResponse(CommunicationMessage msg)
        {
            TransactionIdData data;
            lock (_transactionsList)
            {
                data = GetTransactionIdData(msg.TransactionId);
            }

            if (data != null)
            {
                AnalyzeResponse(data, msg);
            }

            lock (_transactionsList)
            {
                // This method will remove a transaction Id only if the TransactionIdData exists in the schedule's transaction list
                RemoveTransactionId(msg.TransactionId);
            }

            // If the executor loop already ended, this last reply sends the final state change.
            if (IsExecutionCompleted) StateChanged();
        }


        private void OnCommandResponse(CommunicationMessage message)
        {
            if (message == null) return;
            HandleResponse(message);
        }


        private void OnDataContainerRead(object sender, DataChangedEventArgs args)
        {
            if (args == null || args.CommunicationMessage == null) return;
            HandleResponse(args.CommunicationMessage);
        }


        /// <summary>
        /// Called by the communication layer when a request gets its id; the id is tied to whatever
        /// item is selected at that moment.
        /// </summary>
        private void TransactionIdAssigned(object sender, TransactionIdAssignedEventArgs args)
        {
            // Lock the schedule's transaction list and store the transaction id
            lock (_transactionsList)
            {
                StoreTransactionId(args.TransactionId);
            }
        }


        private void TransactionIdAssigned(int transactionId)
        {
            // Lock the schedule's transaction list and store the transaction id
            lock (_transactionsList)
            {
                StoreTransactionId(transactionId);
            }
        }


        private void RemoveTransactionId(int transactionId)
        {
            TransactionIdData data = GetTransactionIdData(transactionId);
            // Since the data parameter is of classable type, then it can be null, in that case do nothing otherwise, remove it from the transaction list
            if (data != null) _transactionsList.Remove(data);
        }


        /// <summary>
        /// Duplicate ids are ignored, so the first item recorded for an id keeps it.
        /// </summary>
        private void StoreTransactionId(int transactionId)
        {
            // If no transaction id exists with the same id, add the transaction id, otherwise do not add it
            if (!ExistsTransactionId(transactionId)) AddTransactionId(transactionId);
        }


        private bool ExistsTransactionId(int transactionId)
        {
            return _transactionsList.Any(t => t.TransactionId == transactionId);
        }


        private void AddTransactionId(int transactionId)
        {
            // Captures the current item, so the id must arrive while the sending item is still
            // selected for replies to be credited correctly.
            _transactionsList.Add(new TransactionIdData(transactionId, CurrentSelectedItem));
        }


        private TransactionIdData GetTransactionIdData(int transactionId)
        {
            return _transactionsList.FirstOrDefault(t => t.TransactionId == transactionId);
        }
        #endregion


        #region // Event handlers section

        private void OnStopRequested(object sender, EventArgs eventArgs)
        {
            Stop();
        }


        /// <summary>
        /// Unsubscribes first so that a later session start does not launch a second run.
        /// </summary>
        private void OnSessionStarted(object sender, EventArgs eventArgs)
        {
            _traceability.SessionStarted -= OnSessionStarted;

            Thread executorThread = new Thread(StartSessionScheduleExecution);
            executorThread.Start();
        }
        #endregion

        #region //private methods section
        private void StartScheduleExecution(Schedule schedule)
        {
            // A null node means Start got no target; the run ends silently without a state change.
            if (_selectedNode == null) return;

            _running = true;
            StateChanged();

            SelectedItemNode = schedule.ScheduleItems.First;
            // Each pass runs one item, then moves on; a stop or the end of the list leaves the
            // loop.
            while (_running && SelectedItemNode != null)
            {
                ExecuteItem(SelectedItemNode.Value);
                SelectedItemNode = NextItem();

                while (_paused) Thread.Sleep(1);
            }

            // Clears loop counters so a run stopped inside a loop starts fresh next time.
            ResetLoopCounters(schedule);
            _running = false;

            lock (_transactionsList)
            {
                // With replies still pending, the final state change is left to HandleResponse.
                if (_transactionsList.Any() == false) StateChanged();
            }
        }


        /// <summary>
        /// At an EndFor, walks backwards counting nested EndFor/BeginFor pairs to find its own
        /// BeginFor. For Begin A, Begin B, End b, End a, starting at End a: End b makes pos 1,
        /// Begin B brings it back to 0, and Begin A is the match.
        /// </summary>
        private LinkedListNode<ScheduleItem> NextItem()
        {
            if (SelectedItemNode.Value is EndForItem)
            {
                LinkedListNode<ScheduleItem> prevItem = SelectedItemNode.Previous;
                int pos = 0;
                while (prevItem != null)
                {
                    if (prevItem.Value is BeginForItem)
                    {
                        if (pos == 0)
                        {
                            var beginForItem = prevItem.Value as BeginForItem;
                            // With MaxCount 3, the first two arrivals jump back to the BeginFor,
                            // which is run again through ExecuteItem; the third sets the count to
                            // 3, resets it and continues after the EndFor, so the body runs three
                            // times.
                            beginForItem.CurrCount += 1;
                            if (beginForItem.CurrCount != beginForItem.MaxCount)
                                return prevItem;

                            beginForItem.CurrCount = 0;
                            return SelectedItemNode.Next;
                        }
                        else pos -= 1;
                    }

                    if (prevItem.Value is EndForItem) pos += 1;

                    prevItem = prevItem.Previous;
                }

                // Reached when an EndFor has no matching BeginFor before it.
                throw new IndexOutOfRangeException(SchedulerResources.hq);
            }

            return SelectedItemNode.Next;
        }


        private void ExecuteItem(ScheduleItem item)
        {
            if (item.UseStartTime)
            {
                // Only the time of day is compared, to the second. With start 14:00:00 and now
                // 13:59:58, dif is minus two seconds and the loop keeps re-reading the clock; a
                // start time already passed today means no wait.
                TimeSpan start = new TimeSpan(item.StartTime.Hour, item.StartTime.Minute, item.StartTime.Second);
                TimeSpan now = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                TimeSpan dif = now.Subtract(start);
                while (dif.Ticks < 0)
                {
                    if (!_running) return; //manually stopped by the user
                    now = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                    dif = now.Subtract(start);
                }
            }
            else Thread.Sleep(item.TimeOut);

            // Items that are neither commands nor data-container items, such as loop markers, only
            // get the delay.
            if (item is CmdItem)
                ExecuteCmdItem(item as CmdItem);

            else if (item is DcItem)
                ExecuteDcItem(item as DcItem);
        }


        private void ExecuteCmdItem(CmdItem item)
        {
            CommType commType = _commManager.CurrentCommType;
            // Commands are only allowed over a serial link. Listeners are told and a running
            // executor is then stopped, as a failed verify or copy does; the command is not sent.
            if (commType != CommType.Serial)
            {
                if (_running)
                {
                    string message = string.Format(SchedulerResources.hn, _commManager.CurrentCommType);
                    ScheduleStopped(message);
                    Stop();
                }
                return;
            }

            // Non-serial addresses are rebuilt on a copy of the node so the shared selected node
            // keeps its own address.
            NetworkNode selectedNode = _selectedNode;
            //if the address type is Serial, _selectedNode.Address  has already the correct value and does not need to be updated.
            if (item.AddressType != AddressType.Serial)
            {
                selectedNode = new NetworkNode(_selectedNode);
                selectedNode.Address = NetworkAddressFactory.Create(_selectedNode.Type, item.AddressType, item.Address);
            }
            // The reply arrives later through OnCommandResponse and is matched by the id given to
            // TransactionIdAssigned.
            _commManager.CmdWrite(selectedNode, new[] { item.CmdId }, item.DataArray, OnCommandResponse, TransactionIdAssigned);
        }


        private void ExecuteDcItem(DcItem item)
        {
            // Invalid items are skipped without any message and the run goes on.
            if (!item.IsValid()) return;
            NetworkNode selectedNode;
            if (item.AddressType == AddressType.Serial)
                selectedNode = _selectedNode;
            else
            {
                selectedNode = new NetworkNode(_selectedNode);
                selectedNode.Address = NetworkAddressFactory.Create(_selectedNode.Type, item.AddressType, item.Address);
            }
            switch (item.ItemType)
            {
                case DcItem.DcItemType.Read:
                    // Only reads are tracked by transaction id, so only they feed AnalyzeResponse
                    // and ScheduleItemExecuted.
                    _devLayer.MemBankLoader.DataContainerRead(selectedNode, item.Dc, item.Field, OnDataContainerRead, TransactionIdAssigned);
                    break;

                case DcItem.DcItemType.Write:
                    // Sent without callbacks, so writes add no pending transaction and report no
                    // result here.
                    _devLayer.MemBankLoader.DataContainerWriteArray(selectedNode, item.Dc, item.Field, item.DataArray, null);
                    break;

                case DcItem.DcItemType.Copy:
                    _devLayer.MemBankLoader.DataContainerRead(selectedNode, item.Dc, item.Field, OnCopyDataRead, null);
                    // Blocks until OnCopyDataRead pulses; a failed read clears _running so the
                    // write below is skipped.
                    _waitPulse.Wait();
                    if (!_running) return;
                    _devLayer.MemBankLoader.DataContainerWriteArray(selectedNode, item.ToDc, item.ToField, _dataToCopy, null);
                    break;

                case DcItem.DcItemType.Verify:
                    // Stored before the read is sent so the callback has the expected bytes when
                    // it compares.
                    _dataToVerify = item.DataArray;
                    _devLayer.MemBankLoader.DataContainerRead(selectedNode, item.Dc, item.Field, OnVerifyDataRead, null);
                    _waitPulse.Wait();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(SchedulerResources.hf);
            }
        }


        private void ResetLoopCounters(Schedule schedule)
        {
            foreach (ScheduleItem item in schedule.ScheduleItems)
            {
                BeginForItem beginForItem = item as BeginForItem;
                if (beginForItem != null) beginForItem.CurrCount = 0;
            }
        }


        private void OnCopyDataRead(object sender, DataChangedEventArgs args)
        {
            // A failed read is reported and stops the run, but data is still stored and the pulse
            // is still sent so the executor thread is released.
            CommunicationMessage message = args.CommunicationMessage;
            if (message.Result != Result.Ok)
            {
                ScheduleStopped(SchedulerResources.he);
                _running = false;
            }

            // Bytes are reversed in place on little-endian hosts before being handed to the write.
            if (BitConverter.IsLittleEndian && message.Data != null) Array.Reverse(message.Data);

            _dataToCopy = message.Data ?? new byte[0];
            _waitPulse.Pulse();
        }


        private void OnVerifyDataRead(object sender, DataChangedEventArgs args)
        {
            CommunicationMessage message = args.CommunicationMessage;
            // The reversal happens before the comparison, so the expected bytes must be in the
            // order left after reversal.
            if (BitConverter.IsLittleEndian && message.Data != null) Array.Reverse(message.Data);
            // A mismatch, a read with no data or a non-OK result stops the schedule; the pulse is
            // always sent so the waiting executor thread is released either way.
            if (message.Data == null || !message.Data.SequenceEqual(_dataToVerify) || message.Result != Result.Ok) // verify fail
            {
                ScheduleStopped(SchedulerResources.ik);
                _running = false;
            }
            _waitPulse.Pulse();
        }
        #endregion

        #region //dispatchers section
        private void OnSelectedItemChanged()
        {
            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call.
            EventHandler handler = SelectedItemChanged;
            if (handler == null) return;
            handler(this, new EventArgs());
        }


        private void ScheduleStopped(string message)
        {
            EventHandler<ScheduleStoppedEventArgs> handler = ScheduleErrorMessage;
            if (handler == null) return;
            handler(this, new ScheduleStoppedEventArgs(message));
        }


        private void StateChanged()
        {
            EventHandler handler = ScheduleStateChanged;
            if (handler == null) return;
            handler(this, new EventArgs());
        }
        #endregion

        #region //helpers section     
        private void AnalyzeResponse(TransactionIdData data, CommunicationMessage message)
        {
            // When these conditions fail, the reply is dropped with no event, though
            // HandleResponse still removes its transaction.
            if (!ExecuteAnalyzeConditions(data)) return;

            string commandType = Empty, commandName = Empty;
            GetTransactionData(data, out commandType, out commandName);
            int cmdId = 0;

            if (commandType == COMMAND_TYPE)
            {
                // The first element of the reply's command is taken as its id, and a response is
                // stored only if that id is listed under the Command type.
                cmdId = message.Cmd[0];
                if (GetCommandIds(COMMAND_TYPE).Contains(cmdId))
                {
                    if (message.Result == Result.Ok)
                    {
                        if (BitConverter.IsLittleEndian && message.Data != null) Array.Reverse(message.Data);
                        // Bytes are shown as hyphen-separated hex: data 0xAB, 0x01 is reversed to
                        // 0x01, 0xAB on a little-endian host and stored as "01-AB".
                        data.TransactionItem.Response = message.Data != null ? BitConverter.ToString(message.Data) : Empty;
                    }
                    else if (message.Result == Result.TimeoutError)
                        data.TransactionItem.Response = Result.TimeoutError.ToString();
                    else
                        data.TransactionItem.Response = Empty;
                }
            }
            else if (commandType == DC_READ_TYPE)
            {
                if (message.Result == Result.Ok)
                {
                    if (BitConverter.IsLittleEndian && message.Data != null) Array.Reverse(message.Data);
                    data.TransactionItem.Response = message.Data != null ? BitConverter.ToString(message.Data) : Empty;
                }
                else if (message.Result == Result.TimeoutError)
                    data.TransactionItem.Response = Result.TimeoutError.ToString();
                else
                    data.TransactionItem.Response = Empty;
            }

            //fire an event that indicates that a scheduleItem has been executed
            if (ScheduleItemExecuted != null)
            {
                // Raised for every analysed reply; for data-container reads cmdId stays 0, and for
                // unrecognised item types both type and name are null.
                ScheduleItemExecutedEventArgs args = new ScheduleItemExecutedEventArgs(commandType, commandName, cmdId, message.Data, message.Result);
                ScheduleItemExecuted(this, args);
            }
        }


        private void GetTransactionData(TransactionIdData data, out string commandType, out string commandName)
        {
            // Compares exact types, so a subclass of CmdItem or DcItem gets null type and name.
            var type = data.TransactionItem.GetType();
            if (type == typeof(CmdItem))
            {
                CmdItem item = (CmdItem)data.TransactionItem;
                commandType = COMMAND_TYPE;
                commandName = item.CmdName;
                return;
            }

            if (type == typeof(DcItem))
            {
                DcItem item = (DcItem)data.TransactionItem;
                commandType = DC_READ_TYPE;
                commandName = item.Dc;
                return;
            }

            commandType = null;
            commandName = null;
        }


        private void StartScheduleExecution()
        {
            StartScheduleExecution(Schedule);
        }


        /// <summary>
        /// Runs on the thread started by OnSessionStarted, using whatever schedule is set when the
        /// thread begins.
        /// </summary>
        private void StartSessionScheduleExecution()
        {
            StartScheduleExecution(Schedule);
        }
        #endregion
    }
}
