// Stand-in for the network layout (NetworkLayout) of the larger program, which can't be had: the
// nodes of the devices on a link and their addresses.
using CommLayerInterface;

namespace NetworkLayout
{
    public enum NodeType
    {
        Controller,
        Device
    }

    /// <summary>
    /// Where a node is reached: an address of the given type, in the text the user wrote.
    /// </summary>
    public class NetworkAddress
    {
        public NetworkAddress(NodeType nodeType, AddressType type, string text)
        {
            NodeType = nodeType;
            Type = type;
            Text = text;
        }

        public NodeType NodeType { get; }
        public AddressType Type { get; }
        public string Text { get; }
    }

    public static class NetworkAddressFactory
    {
        /// <summary>
        /// Makes the address of a node from an address type and its text; the text is kept as the
        /// user wrote it, less surrounding blanks, and may be empty.
        /// </summary>
        public static NetworkAddress Create(NodeType nodeType, AddressType addressType, string text)
        {
            return new NetworkAddress(nodeType, addressType, (text ?? string.Empty).Trim());
        }
    }

    public class NetworkNode
    {
        public NetworkNode(NodeType type, NetworkAddress address)
        {
            Type = type;
            Address = address;
        }

        public NetworkNode(NetworkNode node) : this(node.Type, node.Address)
        {
        }

        public NodeType Type { get; }
        public NetworkAddress Address { get; set; }
    }

    /// <summary>
    /// The nodes reached over one kind of link, from its root.
    /// </summary>
    public class Network
    {
        public Network(NetworkNode root)
        {
            Root = root;
        }

        public NetworkNode Root { get; }
    }
}
