using System;
using System.Data;
using System.Threading;
using ActivitiesInterface;
using CommLayer;
using DeviceLayerInterface;
using Scheduler.Activity;

namespace ScheduleExample
{
    /// <summary>
    /// Does the host's part: runs the load, check and execute steps, in that order, on the stand-in
    /// link and device, and stops after the first step that fails.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ScheduleExample <recurring schedule file> [<single-shot schedule file>]");
                return 2;
            }

            var content = new ScheduleContent(new CommunicationManager(CreateCommandTable(), "1"), new DeviceLayer(),
                args[0], args.Length > 1 ? args[1] : null);
            Activity[] steps =
            {
                new LoadScheduleFileActivity(content, false),
                new CheckSchedulerActivity(content, false),
                new ExecuteScheduleActivity(content, false)
            };

            bool succeeded = true;
            foreach (var step in steps)
            {
                succeeded = RunStep(step);
                Console.WriteLine(step.Name + (succeeded ? ": succeeded" : ": failed"));
                if (!succeeded)
                {
                    break;
                }
            }

            Console.WriteLine("Exit code: " + content.LastExitCode);
            if (content.StepAndGuiMessage != null)
            {
                Console.WriteLine(content.StepAndGuiMessage.Item1 + ": " + content.StepAndGuiMessage.Item2);
            }
            return succeeded ? 0 : 1;
        }

        /// <summary>
        /// The device's command catalogue, as the communication layer would read it from the device.
        /// </summary>
        public static DataTable CreateCommandTable()
        {
            var commands = new DataTable();
            commands.Columns.Add("CMD_ID", typeof(int));
            commands.Columns.Add("CMD_NAME", typeof(string));
            commands.Columns.Add("CMD_TYPE", typeof(string));
            commands.Rows.Add(0, "Reset", "Command");
            commands.Rows.Add(1, "SetMode", "Command");
            commands.Rows.Add(2, "ReadVersion", "Query");
            commands.Rows.Add(3, "ReadTemperature", "Query");
            return commands;
        }

        /// <summary>
        /// Resets and runs the step, printing its log lines, and waits until it has finished.
        /// </summary>
        private static bool RunStep(Activity step)
        {
            bool succeeded = false;
            var finished = new ManualResetEventSlim();
            step.Loggable += (sender, e) => Console.WriteLine(e.Level + ": " + e.Message);
            step.Finished += (sender, e) =>
            {
                succeeded = e.Succeeded;
                finished.Set();
            };
            step.Reset();
            step.Run();
            finished.Wait();
            return succeeded;
        }
    }
}
