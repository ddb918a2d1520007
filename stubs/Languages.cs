// Stand-in for the language resources (Languages) of the larger program, which can't be had: the
// texts the schedule activities show, and the error number of each.
using System.Collections.Generic;
using Languages.Resources;

namespace Languages
{
    public static class Languages
    {
        private static readonly Dictionary<string, int> ErrorNumbers = new Dictionary<string, int>
        {
            { ComponentStrings.Scheduler_Activity_LoadScheduleActivity_InvalidSchedulerFile, 4101 },
            { ComponentStrings.Scheduler_Activity_CheckSchedulerFileActivity_InfiniteLoop, 4102 },
            { ComponentStrings.Scheduler_Activity_ExecuteScheduleActivity_InvalidSchedulerFile, 4103 }
        };

        /// <summary>
        /// Puts the message's error number in front of it; a message without one is kept as it is.
        /// </summary>
        public static string PrefixWithErrorNumber(string message)
        {
            int number;
            return ErrorNumbers.TryGetValue(message, out number) ? "E" + number + ": " + message : message;
        }
    }
}

namespace Languages.Resources
{
    public static class ComponentStrings
    {
        public const string Scheduler_Activity_LoadScheduleActivity_InvalidSchedulerFile = "The schedule file could not be loaded.";
        public const string Scheduler_Activity_CheckSchedulerFileActivity_InfiniteLoop = "The schedule has a loop that never ends.";
        public const string Scheduler_Activity_ExecuteScheduleActivity_InvalidSchedulerFile = "The schedule file holds a value that can't be sent.";
    }
}
