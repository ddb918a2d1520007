using System;

namespace Scheduler
{
    public partial class ScheduleFileHandler
    {
        /// <summary>
        /// Returns the loader for the file: the decrypting load for .mos, the XML load otherwise.
        /// </summary>
        private Func<string, Type, object> DetermineFileType(string filePath)
        {
            if (GetFileType(filePath) == FileExtension.Mos)
            {
                return _fileAccessor.DecryptAndDeserializeObject;
            }
            return _fileAccessor.Load;
        }
    }
}
