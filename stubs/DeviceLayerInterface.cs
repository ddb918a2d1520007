// Stand-in for the device layer (DeviceLayerInterface) of the larger program, which can't be had.
// The device is not rebuilt: this plain stand-in keeps the bytes written to each data container
// and field, and reads them back low byte first, as the device sends them; a read of a container
// never written fails with no data.
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayer;
using CommLayerInterface;
using NetworkLayout;

namespace DeviceLayerInterface
{
    public class DataChangedEventArgs : EventArgs
    {
        public DataChangedEventArgs(CommunicationMessage communicationMessage)
        {
            CommunicationMessage = communicationMessage;
        }

        public CommunicationMessage CommunicationMessage { get; }
    }

    public class TransactionIdAssignedEventArgs : EventArgs
    {
        public TransactionIdAssignedEventArgs(int transactionId)
        {
            TransactionId = transactionId;
        }

        public int TransactionId { get; }
    }

    public interface IMemBankLoader
    {
        void DataContainerRead(NetworkNode node, string dc, string field, EventHandler<DataChangedEventArgs> onRead, EventHandler<TransactionIdAssignedEventArgs> onTransactionId);
        void DataContainerWriteArray(NetworkNode node, string dc, string field, byte[] data, EventHandler<DataChangedEventArgs> onWritten);
    }

    public interface IDeviceLayer
    {
        NetworkNode SelectedDevice { get; }
        IMemBankLoader MemBankLoader { get; }
    }

    public class MemBankLoader : IMemBankLoader
    {
        private readonly Dictionary<(string Dc, string Field), byte[]> _containers = new Dictionary<(string Dc, string Field), byte[]>();

        public void DataContainerRead(NetworkNode node, string dc, string field, EventHandler<DataChangedEventArgs> onRead, EventHandler<TransactionIdAssignedEventArgs> onTransactionId)
        {
            int transactionId = CommunicationManager.NextTransactionId();
            onTransactionId?.Invoke(this, new TransactionIdAssignedEventArgs(transactionId));

            byte[] stored;
            lock (_containers)
            {
                _containers.TryGetValue((dc, field), out stored);
            }

            var answer = stored == null
                ? new CommunicationMessage(transactionId, new int[0], null, Result.Fail)
                : new CommunicationMessage(transactionId, new int[0], Enumerable.Reverse(stored).ToArray(), Result.Ok);
            onRead?.Invoke(this, new DataChangedEventArgs(answer));
        }

        public void DataContainerWriteArray(NetworkNode node, string dc, string field, byte[] data, EventHandler<DataChangedEventArgs> onWritten)
        {
            lock (_containers)
            {
                _containers[(dc, field)] = (byte[])data.Clone();
            }

            var answer = new CommunicationMessage(CommunicationManager.NextTransactionId(), new int[0], (byte[])data.Clone(), Result.Ok);
            onWritten?.Invoke(this, new DataChangedEventArgs(answer));
        }
    }

    public class DeviceLayer : IDeviceLayer
    {
        public NetworkNode SelectedDevice { get; set; }

        public IMemBankLoader MemBankLoader { get; } = new MemBankLoader();
    }
}
