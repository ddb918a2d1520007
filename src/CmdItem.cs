using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Scheduler
{
    /// <summary>
    /// Describes an action that invokes a specific command with the provided byte array as data.
    /// </summary>
    public class CmdItem : ScheduleItem
    {
        /// <summary>
        /// The ID of the command to send.
        /// </summary>
        private Int32 _cmdId = 0;

        /// <summary>
        /// The name of the group that the command belongs to.
        /// </summary>
        [XmlIgnore]
        public String CmdGroup { get; set; } = String.Empty;

        /// <summary>
        /// The name of the command to send.
        /// </summary>
        private String _cmdName = String.Empty;

        /// <summary>
        /// The byte data that will be embedded in the command packet.
        /// </summary>
        private Byte[] _data = new Byte[1];

        /// <summary>
        /// The name of the command whose parameters are contained in this item.
        /// </summary>
        [XmlIgnore]
        public string CmdName
        {
            get { return _cmdName; }
            set { _cmdName = value; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Gets the actual byte array that represents this item's data.
        /// </summary>
        [XmlIgnore]
        public Byte[] DataArray
        {
            get { return _data; }
            set { _data = value; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Gets the Data parameter, formatted to be more human-readable than a simple byte array.
        /// </summary>
        [XmlAttribute(AttributeName = "Data")]
        public String Data
        {
            get
            {
                // Bytes are written as decimal values joined by commas with no spaces, for example
                // {1, 255, 16} becomes "1,255,16"; this is the form the setter reads back.
                StringBuilder sb = new StringBuilder(String.Empty);
                for (int i = 0; i < DataArray.Length; i++)
                {
                    if (i != 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(DataArray[i]);
                }
                return sb.ToString();
            }
            set
            {
                // Any field that fails to parse rejects the whole string, and the previous
                // DataArray is kept unchanged.
                bool error = false;
                // An empty string splits into one empty field, which fails Byte.TryParse, so ""
                // never clears the data. A null value throws here.
                String[] values = value.Split(',');
                Byte[] data = new Byte[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    Byte item = 0;
                    // Only decimal 0 to 255 is accepted; "256", "-1" or "0x10" set the error flag.
                    if (Byte.TryParse(values[i], out item))
                    {
                        data[i] = item;
                    }
                    else
                    {
                        error = true;
                    }
                }

                if (!error)
                {
                    DataArray = data;
                }
                
                // PropertyChanged is raised even when parsing failed, so listeners refresh and
                // show the unchanged data.
                InvokePropertyChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Gets or sets the ID of the command to send.
        /// </summary>
        [XmlAttribute(AttributeName = "CMD")]
        public Int32 CmdId
        {
            get { return _cmdId; }
            set { _cmdId = value; InvokePropertyChanged(this, new EventArgs()); }
        }

        /// <summary>
        /// Returns a string representation of this item
        /// </summary>
        /// <returns>A string representation of this item</returns>
        public override string ToString()
        {
            return String.Format("Send Command: {0} | Data: {1}", CmdName, Data);
        }
    }
}
