using System;
using System.Xml.Serialization;

namespace Scheduler
{
    /// <summary>
    /// Describes a loop-type action in the schedule. This action denotes the beginning
    /// of the loop, which will end at the first [EndFor] item in the list.
    /// </summary>
    public class BeginForItem : ScheduleItem
    {
        /// <summary>
        /// The number of iterations that this loop performs.
        /// </summary>
        private Int32 _maxCount = 0;

        /// <summary>
        /// Gets or sets the number of iterations that this loop performs.
        /// </summary>
        [XmlAttribute(AttributeName = "MaxCount")]
        public Int32 MaxCount
        {
            get { return _maxCount; }
            set
            {
                // Only a real change raises PropertyChanged, so assigning the same count again, as
                // the serializer may on load, notifies nobody.
                if (_maxCount != value)
                {
                    _maxCount = value;
                    InvokePropertyChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Gets or sets the current number of iterations through this loop so far.
        /// </summary>
        public Int32 CurrCount { get; set; }

        /// <summary>
        /// Returns a string representation of this item
        /// </summary>
        /// <returns>A string representation of this item</returns>
        public override string ToString()
        {
            // A MaxCount of zero is shown as an endless loop; negative counts are not treated
            // specially here and display as "Loop -n".
            if (MaxCount == 0)
                return "Loop forever";
            else
                return "Loop " + MaxCount;
        }
    }

    /// <summary>
    /// Describes the end of a For loop (see BeginForItem).
    /// </summary>
    public class EndForItem : ScheduleItem
    {
        /// <summary>
        /// Returns a string representation of this item
        /// </summary>
        /// <returns>A string representation of this item</returns>
        public override string ToString()
        {
            // An EndForItem carries no data of its own; it pairs with the nearest preceding
            // BeginForItem in the list.
            return "End Loop";
        }
    }
}
