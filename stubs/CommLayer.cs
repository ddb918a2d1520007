// Stand-in for the communication layer (CommLayerInterface and CommLayer), the serial link to a
// device, which is part of the larger program and can't be had. The device itself is not rebuilt:
// this plain stand-in answers each command at once, as a device that echoes its data would.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using NetworkLayout;

namespace CommLayerInterface
{
    public enum CommType
    {
        Serial,
        Ethernet
    }

    public enum Result
    {
        Ok,
        Fail,
        Nack,
        NotImplemented,
        InvalidAttribute,
        TimeoutError,
        None,
        Busy
    }

    public enum AddressType
    {
        Serial,
        LogicalAddress
    }

    /// <summary>
    /// One answer of the device.
    /// </summary>
    public class CommunicationMessage
    {
        public CommunicationMessage(int transactionId, int[] cmd, byte[] data, Result result)
        {
            TransactionId = transactionId;
            Cmd = cmd;
            Data = data;
            Result = result;
        }

        public int TransactionId { get; }
        public int[] Cmd { get; }
        public byte[] Data { get; }
        public Result Result { get; }
    }

    public interface ICommunicationLayer
    {
        CommLayer.Commands GetCommands();
        List<string> DeviceAddresses();
    }

    public interface ICommunicationManager
    {
        CommType CurrentCommType { get; }
        ICommunicationLayer GetCurrentCommunicationLayer { get; }
        Network GetNetworkLayout(CommType commType);
        void CmdWrite(NetworkNode node, int[] cmdIds, byte[] data, Action<CommunicationMessage> onResponse, Action<int> onTransactionId);
    }
}

namespace CommLayer
{
    using CommLayerInterface;

    /// <summary>
    /// The device's command catalogue: columns CMD_ID (int), CMD_NAME and CMD_TYPE (string).
    /// </summary>
    public class Commands
    {
        public Commands(DataTable commandsTable)
        {
            CommandsTable = commandsTable;
        }

        public DataTable CommandsTable { get; }
    }

    public class CommunicationLayer : ICommunicationLayer
    {
        private readonly Commands _commands;
        private readonly List<string> _deviceAddresses;

        public CommunicationLayer(Commands commands, List<string> deviceAddresses)
        {
            _commands = commands;
            _deviceAddresses = deviceAddresses;
        }

        public Commands GetCommands()
        {
            return _commands;
        }

        public List<string> DeviceAddresses()
        {
            return _deviceAddresses;
        }
    }

    /// <summary>
    /// A link to one device at the given address, with the command table its creator hands in.
    /// </summary>
    public class CommunicationManager : ICommunicationManager
    {
        private static int _lastTransactionId;
        private readonly CommunicationLayer _layer;
        private readonly string _deviceAddress;

        public CommunicationManager(DataTable commandsTable, string deviceAddress)
        {
            _deviceAddress = deviceAddress;
            _layer = new CommunicationLayer(new Commands(commandsTable), new List<string> { deviceAddress });
        }

        public CommType CurrentCommType { get; set; } = CommType.Serial;

        public ICommunicationLayer GetCurrentCommunicationLayer
        {
            get { return _layer; }
        }

        public Network GetNetworkLayout(CommType commType)
        {
            var addressType = commType == CommType.Serial ? AddressType.Serial : AddressType.LogicalAddress;
            return new Network(new NetworkNode(NodeType.Device, NetworkAddressFactory.Create(NodeType.Device, addressType, _deviceAddress)));
        }

        /// <summary>
        /// Answers with the data it was sent, low byte first as the device sends it, or with
        /// NotImplemented and no data when a command id is not in the table.
        /// </summary>
        public void CmdWrite(NetworkNode node, int[] cmdIds, byte[] data, Action<CommunicationMessage> onResponse, Action<int> onTransactionId)
        {
            int transactionId = NextTransactionId();
            onTransactionId?.Invoke(transactionId);

            var known = _layer.GetCommands().CommandsTable.AsEnumerable().Select(row => row.Field<int>("CMD_ID"));
            CommunicationMessage answer = cmdIds.All(id => known.Contains(id))
                ? new CommunicationMessage(transactionId, cmdIds, Enumerable.Reverse(data).ToArray(), Result.Ok)
                : new CommunicationMessage(transactionId, cmdIds, null, Result.NotImplemented);
            onResponse?.Invoke(answer);
        }

        /// <summary>
        /// Transaction ids are unique across every link and data-container layer of the process.
        /// </summary>
        public static int NextTransactionId()
        {
            return Interlocked.Increment(ref _lastTransactionId);
        }
    }
}
