using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Xml.Serialization;
using CommLayerInterface;
using FileHandler;
using NetworkLayout;

namespace Scheduler
{
    public class ScheduleStoppedEventArgs : EventArgs
    {
        public ScheduleStoppedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }


    public class ScheduleItemExecutedEventArgs : EventArgs
    {
        public ScheduleItemExecutedEventArgs(string cmdType, string cmdName, int cmdId, byte[] data,
            Result result)
        {
            CmdType = cmdType;
            CmdName = cmdName;
            CmdId = cmdId;
            Data = data;
            Result = result;
        }

        public string CmdType { get; }
        public string CmdName { get; }
        public int CmdId { get; }
        public byte[] Data { get; }
        public Result Result { get; }
    }

    public class TransactionIdData
    {
        public TransactionIdData(int transactionId, ScheduleItem item)
        {
            TransactionId = transactionId;
            TransactionItem = item;
        }

        public int TransactionId { get; }
        public ScheduleItem TransactionItem { get; }
    }


    [XmlInclude(typeof(EndForItem))]
    [XmlInclude(typeof(BeginForItem))]
    [XmlInclude(typeof(DcItem))]
    [XmlInclude(typeof(CmdItem))]
    public abstract class ScheduleItem
    {
        protected ScheduleItem()
        {
            AddressType = AddressType.LogicalAddress;
            Address = string.Empty;
            TimeOut = 15;
        }

        [XmlAttribute(AttributeName = "UseStartTime")] public bool UseStartTime { get; set; }

        [XmlAttribute(AttributeName = "StartTime")]
        public DateTime StartTime { get; set; }

        [XmlAttribute(AttributeName = "TimeOut")]
        public int TimeOut { get; set; }

        [XmlAttribute(AttributeName = "Address")]
        public string Address { get; set; }

        [XmlAttribute(AttributeName = "AddressType")]
        public AddressType AddressType { get; set; }

        [XmlIgnore] public string Response { get; set; }

        public virtual bool IsValid() => true;

        #region PropertyChanged

        public event EventHandler PropertyChanged;

        public void InvokePropertyChanged(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(sender, e);
        }

        #endregion
    }


    public class ParseErrorEventArgs : EventArgs
    {
        public ParseErrorEventArgs(string message)
        {
            ErrorMessage = message;
        }

        public string ErrorMessage { get; private set; }
    }

    public partial class ScheduleFileHandler
    {
        private readonly INonStaticFileAccessor _fileAccessor;

        public ScheduleFileHandler(INonStaticFileAccessor fileAccessor)
        {
            _fileAccessor = fileAccessor;
        }


        public void SaveToFile(string filePath, Schedule scheduleToSave, FileExtension fileExtension)
        {
            if (fileExtension == FileExtension.Mos)
            {
                SaveMosFile(filePath, scheduleToSave);
            }
            else
            {
                SaveXmlFile(filePath, scheduleToSave);
            }
        }

        public Schedule Load(string filePath, bool showMemoryBankDetails, Dictionary<int, string> commandsDictionary)
        {
            var loadAction = DetermineFileType(filePath);

            Schedule returnValue = null;

            try
            {
                try
                {
                    returnValue = (Schedule) loadAction(filePath, typeof(Schedule));
                    returnValue.CommandsDictionary = commandsDictionary;
                    returnValue.ShowMemoryBankDetails = showMemoryBankDetails;
                }
                catch (InvalidOperationException)
                {
                    //This could possibly be an old save file.
                    //we will attempt to open it with the old format.
                    var loadedList = (List<ScheduleItem>) _fileAccessor.Load(filePath, typeof(List<ScheduleItem>));
                    returnValue = new Schedule(showMemoryBankDetails, commandsDictionary) {FileVersion = 0};
                    foreach (var scheduleItem in loadedList)
                    {
                        returnValue.ScheduleItems.AddLast(scheduleItem);
                    }
                }
            }
            finally
            {
                if (returnValue != null)
                {
                    returnValue.Upgrade();
                    returnValue.ParseMemoryBankDetails();
                    returnValue.UpdateCommandNames();
                }
            }

            return returnValue;
        }

        private FileExtension GetFileType(string filePath)
        {
            var extension = Path.GetExtension(filePath);

            if (string.IsNullOrEmpty(extension))
                throw new FileFormatException();

            extension = extension.Replace(".", string.Empty);

            if (extension.Equals(FileExtension.Mos.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return FileExtension.Mos;
            }
            return FileExtension.Xml;
        }

        public enum FileExtension
        {
            Xml,
            Mos
        }

        private void SaveXmlFile(string filePath, Schedule schedule)
        {
            _fileAccessor.SaveObjectToXml(filePath, schedule, schedule.GetType());
        }

        private void SaveMosFile(string filePath, Schedule schedule)
        {
            _fileAccessor.SerializeObjectAndEncrypt(schedule, filePath);
        }
    }
}

namespace Scheduler
{



    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [DebuggerNonUserCode]
    internal class SchedulerResources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal SchedulerResources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (SchedulerResources.resourceMan == null)
                {
                    SchedulerResources.resourceMan = new ResourceManager("Scheduler.SchedulerResources", typeof(SchedulerResources).Assembly);
                }
                return SchedulerResources.resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return SchedulerResources.resourceCulture;
            }
            set
            {
                SchedulerResources.resourceCulture = value;
            }
        }

        internal static string AddressTypeA
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("AddressTypeA", SchedulerResources.resourceCulture);
            }
        }

        internal static string AddressTypeL
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("AddressTypeL", SchedulerResources.resourceCulture);
            }
        }

        internal static string AddressTypeN
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("AddressTypeN", SchedulerResources.resourceCulture);
            }
        }

        internal static string AddressTypeP
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("AddressTypeP", SchedulerResources.resourceCulture);
            }
        }

        internal static string ByteSizeCrc
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ByteSizeCrc", SchedulerResources.resourceCulture);
            }
        }

        internal static string ByteSizeNone
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ByteSizeNone", SchedulerResources.resourceCulture);
            }
        }

        internal static string ByteSizeParity
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ByteSizeParity", SchedulerResources.resourceCulture);
            }
        }

        internal static string DataNodeMonitoringControlCyclesHeader
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DataNodeMonitoringControlCyclesHeader", SchedulerResources.resourceCulture);
            }
        }

        internal static string DataNodeMonitoringTextHeader
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DataNodeMonitoringTextHeader", SchedulerResources.resourceCulture);
            }
        }

        internal static string DeviceNotCommunicatingWith0
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DeviceNotCommunicatingWith0", SchedulerResources.resourceCulture);
            }
        }

        internal static string DeviceNotFound
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DeviceNotFound", SchedulerResources.resourceCulture);
            }
        }

        internal static string EscapedSequence
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("EscapedSequence", SchedulerResources.resourceCulture);
            }
        }

        internal static string FileLoadedSuccessfully
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("FileLoadedSuccessfully", SchedulerResources.resourceCulture);
            }
        }

        internal static string FileNotLoaded
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("FileNotLoaded", SchedulerResources.resourceCulture);
            }
        }

        internal static string NodeCommunicatingReceived
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("NodeCommunicatingReceived", SchedulerResources.resourceCulture);
            }
        }

        internal static string ResponderNodeNotCommunicating
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ResponderNodeNotCommunicating", SchedulerResources.resourceCulture);
            }
        }

        internal static string ScheduleLoaded
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ScheduleLoaded", SchedulerResources.resourceCulture);
            }
        }

        internal static string ScheduleNotLoadedSuccessfully
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ScheduleNotLoadedSuccessfully", SchedulerResources.resourceCulture);
            }
        }

        internal static string ScheduleNotRunCompletely
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ScheduleNotRunCompletely", SchedulerResources.resourceCulture);
            }
        }

        internal static string ScheduleRunCompletely
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ScheduleRunCompletely", SchedulerResources.resourceCulture);
            }
        }

        internal static string ScheduleRunTimedOut
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ScheduleRunTimedOut", SchedulerResources.resourceCulture);
            }
        }

        internal static string ScheduleRunTimedOutOn
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ScheduleRunTimedOutOn", SchedulerResources.resourceCulture);
            }
        }

        internal static string SchedulerFileCorrect
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("SchedulerFileCorrect", SchedulerResources.resourceCulture);
            }
        }

        internal static string SchedulerFileIncorrect
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("SchedulerFileIncorrect", SchedulerResources.resourceCulture);
            }
        }

        internal static string ThereWasAnErrorGettingInformationFromTheFile
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ThereWasAnErrorGettingInformationFromTheFile", SchedulerResources.resourceCulture);
            }
        }

        internal static string ThereWereNoResponses
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ThereWereNoResponses", SchedulerResources.resourceCulture);
            }
        }

        internal static string TransactionIdMismatch
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("TransactionIdMismatch", SchedulerResources.resourceCulture);
            }
        }

        internal static string TransactionIdMissing
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("TransactionIdMissing", SchedulerResources.resourceCulture);
            }
        }

        internal static string ActivityCheckSchedulerFileActivity_InfiniteLoop
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ActivityCheckSchedulerFileActivity_InfiniteLoop", SchedulerResources.resourceCulture);
            }
        }

        internal static string ActivityCheckSchedulerFileActivity_Paths
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ActivityCheckSchedulerFileActivity_Paths", SchedulerResources.resourceCulture);
            }
        }

        internal static string ActivityCheckSchedulerFileActivity_SchedulerFiles
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ActivityCheckSchedulerFileActivity_SchedulerFiles", SchedulerResources.resourceCulture);
            }
        }

        internal static string ActivityCheckSchedulerFileActivity_SchedulerSWFile
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ActivityCheckSchedulerFileActivity_SchedulerSWFile", SchedulerResources.resourceCulture);
            }
        }

        internal static string ActivityCheckSchedulerFileActivity_SchedulerSWFile_Empty
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ActivityCheckSchedulerFileActivity_SchedulerSWFile_Empty", SchedulerResources.resourceCulture);
            }
        }

        internal static string ActivityCheckSchedulerFileActivity_SchedulerSWFile_Success
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ActivityCheckSchedulerFileActivity_SchedulerSWFile_Success", SchedulerResources.resourceCulture);
            }
        }

        internal static string Loading
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("Loading", SchedulerResources.resourceCulture);
            }
        }

        internal static string Executing
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("Executing", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogSchedulerFileHasFailed
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogSchedulerFileHasFailed", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogLoadSchedulerFileHasFailed
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogLoadSchedulerFileHasFailed", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultFailedString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultFailedString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNackString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNackString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNotImplementedString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNotImplementedString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNotInvalidAttributeString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNotInvalidAttributeString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNotTimeoutErrorString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNotTimeoutErrorString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNotOKString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNotOKString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNotNoneString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNotNoneString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultNotBusyString
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultNotBusyString", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultOKMessage
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultOKMessage", SchedulerResources.resourceCulture);
            }
        }

        internal static string LogScheduleResultErrorMessage
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("LogScheduleResultErrorMessage", SchedulerResources.resourceCulture);
            }
        }

        internal static string DcParseTooManyData
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DcParseTooManyData", SchedulerResources.resourceCulture);
            }
        }

        internal static string DcSetFromListError
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DcSetFromListError", SchedulerResources.resourceCulture);
            }
        }

        internal static string DcParseError
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DcParseError", SchedulerResources.resourceCulture);
            }
        }

        internal static string DcParseTooBig
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("DcParseTooBig", SchedulerResources.resourceCulture);
            }
        }

        internal static string FileVersionNotSupported
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("FileVersionNotSupported", SchedulerResources.resourceCulture);
            }
        }

        internal static string MoveUpTheListErrorMsg
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("MoveUpTheListErrorMsg", SchedulerResources.resourceCulture);
            }
        }

        internal static string OnForLoopChangedErrorMsg
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("OnForLoopChangedErrorMsg", SchedulerResources.resourceCulture);
            }
        }

        internal static string OnBeginForLoopChangedErrorMsg
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("OnBeginForLoopChangedErrorMsg", SchedulerResources.resourceCulture);
            }
        }

        internal static string hh
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("hh", SchedulerResources.resourceCulture);
            }
        }

        internal static string hj
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("hj", SchedulerResources.resourceCulture);
            }
        }

        internal static string hq
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("hq", SchedulerResources.resourceCulture);
            }
        }

        internal static string hn
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("hn", SchedulerResources.resourceCulture);
            }
        }

        internal static string hf
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("hf", SchedulerResources.resourceCulture);
            }
        }

        internal static string he
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("he", SchedulerResources.resourceCulture);
            }
        }

        internal static string ik
        {
            get
            {
                return SchedulerResources.ResourceManager.GetString("ik", SchedulerResources.resourceCulture);
            }
        }
    }
}
