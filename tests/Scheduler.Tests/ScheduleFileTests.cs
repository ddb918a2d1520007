/*
 * Saves schedules through TestHost.Save and loads them back with ScheduleFileHandler over a
 * NonStaticFileAccessor. It passes TestHost.CommandNames so that loaded commands get their names.
 * The tests cover .xml and .mos files, an older file holding a bare list of items, the version
 * limit and a path with no extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FileHandler;
using Xunit;

namespace Scheduler.Tests
{
    public class ScheduleFileTests
    {
        private readonly ScheduleFileHandler _handler = new ScheduleFileHandler(new NonStaticFileAccessor());

        private Schedule Load(string path)
        {
            return _handler.Load(path, true, TestHost.CommandNames);
        }

        [Theory]
        [InlineData(".xml")]
        [InlineData(".mos")]
        public void ASavedScheduleLoadsBackWithItsCommandNames(string extension)
        {
            var saved = TestHost.NewSchedule(
                new CmdItem { CmdId = 2, Data = "7,8" },
                new BeginForItem { MaxCount = 3 },
                new DcItem { ItemType = DcItem.DcItemType.Copy, Dc = "1", Field = "0x10", ToDc = "2", ToField = "0x20", DataSize = 2, Data = "258" },
                new EndForItem());

            // The loaded file reports version 4 and the CmdId 2 command carries the name
            // ReadVersion. The copy item's "258" still parses to 1, 2 in its two bytes.
            var loaded = Load(TestHost.Save(saved, extension));

            var items = loaded.ScheduleItems.ToArray();
            Assert.Equal("Send Command: ReadVersion | Data: 7,8", items[0].ToString());
            Assert.Equal("Loop 3", items[1].ToString());
            Assert.Equal("DCCopy 0x10 1 ==> 0x20 2", items[2].ToString());
            Assert.Equal(new byte[] { 1, 2 }, ((DcItem)items[2]).DataArray);
            Assert.IsType<EndForItem>(items[3]);
            Assert.Equal(4, loaded.FileVersion);
        }

        [Fact]
        public void AMosFileIsEncryptedAndAForeignOneIsRefused()
        {
            string path = TestHost.Save(TestHost.NewSchedule(new CmdItem()), ".mos");
            // The item's type name is not readable in the saved bytes. Plain XML saved under the
            // .mos extension fails to load with a cryptographic exception.
            Assert.DoesNotContain("CmdItem", Encoding.UTF8.GetString(File.ReadAllBytes(path)));

            string foreign = TestHost.TempFile(".mos");
            File.WriteAllText(foreign, "<Schedule ScheduleVersion=\"4\"></Schedule>");
            Assert.ThrowsAny<CryptographicException>(() => Load(foreign));
        }

        [Fact]
        public void AnOldListFileIsLoadedAndUpgraded()
        {
            string path = TestHost.TempFile(".xml");
            var list = new List<ScheduleItem> { new CmdItem { CmdId = 1 }, new DcItem() };
            // Writes only a List<ScheduleItem>, with no Schedule element around it.
            new NonStaticFileAccessor().SaveObjectToXml(path, list, typeof(List<ScheduleItem>));

            var loaded = Load(path);

            Assert.Equal(4, loaded.FileVersion);
            Assert.Equal("SetMode", ((CmdItem)loaded.ScheduleItems.First()).CmdName);
            // Loading raises the file to version 4 and names command 1. The default DcItem prints
            // as DCRead with nothing after its two separating spaces.
            Assert.Equal("DCRead  ", loaded.ScheduleItems.Last().ToString());
        }

        [Theory]
        [InlineData(3, true)]
        [InlineData(5, false)]
        public void OnlyVersionsUpToFourAreAccepted(int version, bool accepted)
        {
            var schedule = TestHost.NewSchedule(new CmdItem());
            schedule.FileVersion = version;
            string path = TestHost.Save(schedule, ".xml");

            if (accepted)
            {
                // Version 3 loads without being raised to 4, while version 5 is refused with this
                // message.
                Assert.Equal(version, Load(path).FileVersion);
            }
            else
            {
                var error = Assert.Throws<InvalidOperationException>(() => Load(path));
                Assert.Equal("This version of the schedule file is not supported.", error.Message);
            }
        }

        [Fact]
        public void AFileWithoutExtensionIsRefused()
        {
            // The file is never created, so the missing extension is refused before any read could
            // fail.
            Assert.Throws<FileFormatException>(() => Load(Path.GetTempPath() + "schedule"));
        }
    }
}
