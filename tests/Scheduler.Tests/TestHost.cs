using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ActivitiesInterface;
using CommLayer;
using DeviceLayerInterface;
using FileHandler;
using Scheduler.Activity;
using Traceability;
using ScheduleExample;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// Joins the library to the stand-ins as the example host does, and runs steps as a host runs
    /// them.
    /// </summary>
    internal static class TestHost
    {
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The example's catalogue: 0 Reset and 1 SetMode are commands, 2 ReadVersion and 3
        /// ReadTemperature queries.
        /// </summary>
        public static Dictionary<int, string> CommandNames
        {
            // Each read builds a new executor over a new link and device layer.
            get { return new ScheduleExecutor(NewLink(), new DeviceLayer(), new NullTraceabilityController()).CommandsDictionary(); }
        }

        public static CommunicationManager NewLink()
        {
            // The same table and device address as the example host.
            return new CommunicationManager(Program.CreateCommandTable(), "1");
        }

        public static ScheduleContent NewContent(string schedulerFile, string singleShotFile = null)
        {
            return new ScheduleContent(NewLink(), new DeviceLayer(), schedulerFile, singleShotFile);
        }

        public static string TempFile(string extension)
        {
            // The GUID in "N" form keeps names from two tests apart.
            return Path.Combine(Path.GetTempPath(), "scheduler-test-" + Guid.NewGuid().ToString("N") + extension);
        }

        public static Schedule NewSchedule(params ScheduleItem[] items)
        {
            var schedule = new Schedule(false, CommandNames);
            foreach (var item in items)
            {
                schedule.ScheduleItems.AddLast(item);
            }
            schedule.UpdateCommandNames();
            return schedule;
        }

        public static string Save(Schedule schedule, string extension)
        {
            string path = TempFile(extension);
            // Only exactly ".mos" gives the encrypted format; any other extension, ".MOS" too, is
            // saved as XML.
            var format = extension == ".mos" ? ScheduleFileHandler.FileExtension.Mos : ScheduleFileHandler.FileExtension.Xml;
            new ScheduleFileHandler(new NonStaticFileAccessor()).SaveToFile(path, schedule, format);
            return path;
        }

        /// <summary>
        /// Resets and runs the step, waits for its end and for Run to return, and gives every end it
        /// reported.
        /// </summary>
        public static List<bool> RunStep(ActivitiesInterface.Activity step, List<string> log)
        {
            var finishes = new List<bool>();
            var finished = new ManualResetEventSlim();
            // Events may come from the step's own thread, so both lists are locked.
            step.Loggable += (sender, e) => { lock (log) log.Add(e.Message); };
            step.Finished += (sender, e) =>
            {
                lock (finishes) finishes.Add(e.Succeeded);
                finished.Set();
            };
            step.Reset();
            // Run gets its own thread, so a Run that blocks fails the Join below instead of
            // hanging the test.
            var running = new Thread(step.Run);
            running.Start();
            Assert.True(finished.Wait(Patience), step.Name + " did not finish");
            // Finished may be raised before Run returns, so both are awaited.
            Assert.True(running.Join(Patience), step.Name + " did not return");
            return finishes;
        }
    }
}
