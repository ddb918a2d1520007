/*
 * Checks how DcItem and CmdItem turn Data text into DataArray bytes. A DcItem packs its values
 * into DataSize bytes and reports bad text through DataParseErrorOccurred. A CmdItem keeps one
 * byte per value and ignores text it cannot read.
 */
using System.Collections.Generic;
using Xunit;

namespace Scheduler.Tests
{
    public class ItemDataTests
    {
        [Theory]
        [InlineData("1,2", new byte[] { 1, 2 })]
        [InlineData("258", new byte[] { 1, 2 })]
        [InlineData("10,1F", new byte[] { 10, 0x1F })]
        public void DcDataIsReadAsAListADecimalOrHexValues(string data, byte[] expected)
        {
            // "258" is one value: 258 = 1 * 256 + 2, so it fills both bytes with the high byte
            // first. In "10,1F" the 10 is read as decimal and the 1F as hex.
            var item = new DcItem { DataSize = 2, Data = data };

            Assert.Equal(expected, item.DataArray);
        }

        [Theory]
        [InlineData("1,2,3", "Too many values: the data size is 2.")]
        [InlineData("65536", "65536 is too big: the largest value is 65535.")]
        [InlineData("0x10", "0x10 is not a number.")]
        [InlineData("1,zz", "The value zz is not a byte.")]
        public void BadDcDataIsReportedAndKeepsTheLastGoodBytes(string data, string message)
        {
            var item = new DcItem { DataSize = 2, Data = "7" };
            var errors = new List<string>();
            item.DataParseErrorOccurred += (sender, e) => errors.Add(e.ErrorMessage);

            item.Data = data;

            Assert.Equal(new[] { message }, errors);
            // The earlier "7" still stands, right-aligned and zero-padded to two bytes, while Data
            // keeps the rejected text.
            Assert.Equal(new byte[] { 0, 7 }, item.DataArray);
            Assert.Equal(data, item.Data);
        }

        [Fact]
        public void ALargerDataSizeReparsesTheData()
        {
            var item = new DcItem { Data = "258" };

            item.DataSize = 2;
            Assert.Equal(new byte[] { 1, 2 }, item.DataArray);

            // Raising DataSize parses the same text again, so 258 moves to the last two of ten
            // bytes.
            item.DataSize = 10;
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 2 }, item.DataArray);
        }

        [Fact]
        public void CmdDataRoundTripsAndRefusesAnyNonByteValue()
        {
            var item = new CmdItem { Data = "1,255,16" };
            Assert.Equal(new byte[] { 1, 255, 16 }, item.DataArray);
            Assert.Equal("1,255,16", item.Data);

            item.Data = "1,256";
            Assert.Equal("1,255,16", item.Data);
        }
    }
}
