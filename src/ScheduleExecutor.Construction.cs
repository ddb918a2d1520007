/*
 * Stores the link, device layer and traceability the executor is given, and creates its wait pulse
 * and an empty transaction list. ExecuteAnalyzeConditions accepts only transactions that carry an
 * item.
 */
using System.Collections.Generic;
using CommLayerInterface;
using DeviceLayerInterface;
using Traceability;
using Utility;

namespace Scheduler
{
    public partial class ScheduleExecutor
    {
        public ScheduleExecutor(ICommunicationManager commManager, IDeviceLayer devLayer, ITraceabilityController traceability)
        {
            _commManager = commManager;
            _devLayer = devLayer;
            _traceability = traceability;
            _waitPulse = new WaitPulse();
            _transactionsList = new List<TransactionIdData>();
        }

        /// <summary>
        /// True when the transaction has an item whose answer can be analysed.
        /// </summary>
        private bool ExecuteAnalyzeConditions(TransactionIdData data)
        {
            // A null TransactionItem gives false.
            return data.TransactionItem != null;
        }
    }
}
