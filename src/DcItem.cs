using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Scheduler
{
    /// <summary>
    /// Describes an action that sends a command to access device memory on a particular device
    /// controller on an iFLS. Users may specify a Read, Write, or Verify action.
    /// </summary>
    [XmlTypeAttribute(TypeName = "DCItem")]
    public class DcItem : ScheduleItem
    {
        /// <summary>
        /// Handler for showing the user that a data parsing error has occurred
        /// </summary>
        public event EventHandler<ParseErrorEventArgs> DataParseErrorOccurred;

        /// <summary>
        /// The directive to send to the DC.
        /// </summary>
        private DcItemType _type = DcItemType.Read;

        /// <summary>
        /// The DC to send the directive to.
        /// </summary>
        private String _dc = String.Empty;

        /// <summary>
        /// The memory bank/address to read/write.
        /// </summary>
        private String _field = String.Empty;

        /// <summary>
        /// The data to send, or expect to receive depending on the directive.
        /// </summary>
        private byte[] _data = new byte[1];

        /// <summary>
        /// The data to send, or expect to receive from the DC.
        /// </summary>
        private String _dataString = "0";

        /// <summary>
        /// The size in bytes of the data to send, or the amount of data to expect to read back.
        /// </summary>
        private Int32 _dataSize = 1;

        /// <summary>
        /// If the directive is to Copy, this is the receiving DC.
        /// </summary>
        private String _toDc = String.Empty;

        /// <summary>
        /// If the directive is to Copy, this is the memory bank/address of the data being written to.
        /// </summary>
        private String _toField = String.Empty;

        /// <summary>
        /// True if the data string was successfully parsed into the data array.
        /// </summary>
        private bool _dataCorrectlyParsed = false;

        /// <summary>
        /// Types of memory directives that are allowed
        /// </summary>
        public enum DcItemType
        {
            Read = 0,                   //Read (from an fiber on an ifls).
            Write = 1,                  //Write (send data to an fiber on an ifls).
            Verify = 2,                 //Verify that the value read back from the DC equal to what we sent
            Copy = 3                    //Copy
        }

        /// <summary>
        /// Gets or sets the directive to send to the DC.
        /// </summary>
        [XmlAttribute(AttributeName = "Type")]
        public DcItemType ItemType
        {
            get { return _type; }
            set { _type = value; InvokePropertyChanged(this, new EventArgs());}
        }

        /// <summary>
        /// Gets or sets the DC numeric name to send the directive to.
        /// </summary>
        [XmlAttribute(AttributeName = "DC")]
        public String Dc
        {
            get { return _dc; }
            // Null from XML or the UI is stored as an empty string so ToString and later
            // concatenation never meet null.
            set { _dc = value ?? String.Empty; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Gets or sets the memory bank/address to read/write.
        /// </summary>
        [XmlAttribute(AttributeName = "Addr")]
        public String Field
        {
            get { return _field; }
            set { _field = value ?? String.Empty; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Gets or sets the destination dc that the data will be copied to if the 
        /// directive type is Copy.
        /// </summary>
        [XmlAttribute(AttributeName = "ToDC")]
        public String ToDc
        {
            get { return _toDc; }
            set { _toDc = value ?? String.Empty; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Gets or sets the destination memory bank/address that the data will be copied to
        /// if the directive type is Copy.
        /// </summary>
        [XmlAttribute(AttributeName = "ToAddr")]
        public String ToField
        {
            get { return _toField; }
            set { _toField = value ?? String.Empty; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Gets or sets the size of the data that you are transferring back/forth
        /// </summary>
        [XmlAttribute(AttributeName = "DataSize")]
        public Int32 DataSize
        {
            get { return _dataSize; }
            set
            {
                // Unlike Data, a size change reparses silently and raises no PropertyChanged; an
                // equal size skips reparsing entirely.
                if (_dataSize != value)
                {
                    _dataSize = value;
                    ParseDataString();
                }
            }
        }

        /// <summary>
        /// Gets or sets the data that you are transferring back/forth
        /// </summary>
        [XmlAttribute(AttributeName = "Data")]
        public String Data
        {
            get { return _dataString; }
            set
            {
                // The raw string is stored even when it fails to parse, so the user's text is kept
                // and saved while DataArray keeps its last good value.
                _dataString = value;
                ParseDataString();
                InvokePropertyChanged(this, new EventArgs());
            }

        }

        /// <summary>
        /// Gets the actual byte array that holds the data
        /// </summary>
        [XmlIgnore]
        public byte[] DataArray
        {
            get { return _data; }
        }

        /// <summary>
        /// Indicates whether or not the user would like more detail on the item 
        /// when displaying the current schedule
        /// </summary>
        [XmlIgnore]
        public bool ShowMemoryBankDetails { get; set; }

        /// <summary>
        /// Returns a string representation of this item
        /// </summary>
        /// <returns>A string representation of this item</returns>
        public override string ToString()
        {
            String msg = "DC";
            if (!ShowMemoryBankDetails)
            {
                return msg;
            }

            // The enum name follows "DC" with no space, for example "DCWrite 0x10 1,2".
            msg += ItemType.ToString();

            switch (ItemType)
            {
                case DcItemType.Read:
                    msg += " " + Field + " " + Dc;
                    break;
                case DcItemType.Write:
                    msg += " " + Field + " " + Data;
                    break;
                case DcItemType.Verify:
                    msg += " " + Field + " " + Data;
                    break;
                case DcItemType.Copy:
                    msg += " " + Field + " " + Dc + " ==> " + ToField + " " + ToDc;
                    break;
                default:
                    msg += " " + Field;
                    break;
            }

            return msg;
        }

        /// <summary>
        /// Parses the input data string, determining if it's a "known"
        /// data flavor.
        /// </summary>
        private void ParseDataString()
        {
            //Ensure that the string is no bigger than the indicated data size
            if (_dataString.Contains(",") && _dataString.Count(x => x == ',') + 1 > _dataSize)
            {
                _dataCorrectlyParsed = false;
                SendParseError(String.Format(SchedulerResources.DcParseTooManyData, _dataSize));
                return;
            }

            //Attempt to parse the data string as list of bytes, ex. 2,4,6
            byte[] data = new byte[_dataSize];
            if (_dataString.Contains(","))
            {
                int index = 0;
                Byte item;
                String[] values = _dataString.Split(',');

                for (; index < values.Length; index++)
                {
                    // Decimal is tried before hex, so "10" means ten while "1F" or "FF" parse as
                    // hex; an ambiguous field is always read as decimal.
                    if (Byte.TryParse(values[index], out item))
                    {
                        data[index] = item;
                    }
                    else if (Byte.TryParse(values[index], System.Globalization.NumberStyles.HexNumber, null, out item))
                    {
                        data[index] = item;
                    }
                    else
                    {
                        // On any failure the previous _data is kept and only the flag and error
                        // event report the problem.
                        _dataCorrectlyParsed = false;
                        SendParseError(String.Format(SchedulerResources.DcSetFromListError, values[index]));
                        return;
                    }
                }
            }

            //Attempt to parse the data as a single numeric value
            else
            {
                ulong decValue = 0;
                ulong decMax = 0;

                //Parse the string as a decimal number
                if (!ulong.TryParse(_dataString, out decValue))
                {
                    _dataCorrectlyParsed = false;
                    SendParseError(String.Format(SchedulerResources.DcParseError, _dataString));
                    return;
                }

                //Ensure that the designated data size can hold this value
                if (!TryGetMaxValue(decValue, out decMax))
                {
                    _dataCorrectlyParsed = false;
                    SendParseError(String.Format(SchedulerResources.DcParseTooBig, _dataString, decMax));
                    return;
                }

                //A number like 65535 will occupy the bottom-most bytes.
                //In this case, we'll grab the bottom _dataSize bytes from the value.
                Byte[] decBytes = BitConverter.GetBytes(decValue);
                // Reversing gives big-endian order, so the low-order bytes sit at the end. With
                // DataSize 2 and value 65535 the last two bytes {0xFF, 0xFF} are copied.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(decBytes);
                }
                // A DataSize above 8, the length of a ulong, takes all eight bytes and leaves the
                // leading bytes of the data at zero.
                int length = Math.Min(_dataSize, decBytes.Length);
                int start = decBytes.Length - length;
                Array.Copy(decBytes, start, data, _dataSize - length, length);
            }

            _dataCorrectlyParsed = true;
            _data = data;
        }

        /// <summary>
        /// Confirms that the input value may be contained within [dataSize] bytes.
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <param name="maxValue">Out parameter that contains the maximum value, strictly for UI reporting</param>
        /// <returns>True if the value fits in [dataSize] bytes.</returns>
        private bool TryGetMaxValue(ulong value, out ulong maxValue)
        {
            //Get the mask of bits above [dataSize] bytes
            UInt64 max = 0;
            // Shifting a 64-bit value by 64 or more does not give zero in C#, since the count is
            // masked, so a size of 8 or more keeps the mask at 0 and every ulong fits.
            if (_dataSize < 8)
            {
                // Example: DataSize 2 gives mask 0xFFFF_FFFF_FFFF_0000, so maxValue is 0xFFFF,
                // 65535, and 65536 fails.
                max = UInt64.MaxValue << (_dataSize * 8);
            }

            //Return the max value
            maxValue = ~max;

            //Confirm that the value is not larger than that.
            return (value & max) == 0;
        }

        /// <summary>
        /// Sends an event-based message to the UI about a data parsing error
        /// </summary>
        private void SendParseError(string message)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            EventHandler<ParseErrorEventArgs> temp = DataParseErrorOccurred;
            if (temp != null)
            {
                temp(this, new ParseErrorEventArgs(message));
            }
        }
    }
}
