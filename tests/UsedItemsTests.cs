/*
 * Checks the display helpers of the item classes. Initial falls back to a letter fixed for each
 * class when Name is empty or null, and DownloadsFormatted abbreviates large counts.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace DrareNo.Tests
{
    public class UsedItemsTests
    {
        [Fact]
        public void InitialIsTheUpperCaseFirstLetterOrEachClassFallback()
        {
            Assert.Equal("A", new ProfileItem { Name = "alpha" }.Initial);
            Assert.Equal("H", new ProfileItem { Name = "" }.Initial);
            Assert.Equal("M", new RemoteModItem().Initial);
            Assert.Equal("P", new LocalModItem { Name = null }.Initial);
        }

        [Fact]
        public void DownloadsFormattedIsCompact()
        {
            // Pinning en-US makes the decimal separator a period. So 1240000 gives "1.2M", 15400
            // gives "15K", and 999 stays as it is.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Assert.Equal("999", new RemoteModItem { Downloads = 999 }.DownloadsFormatted);
            Assert.Equal("15K", new RemoteModItem { Downloads = 15400 }.DownloadsFormatted);
            Assert.Equal("1.2M", new RemoteModItem { Downloads = 1240000 }.DownloadsFormatted);
        }
    }
}
