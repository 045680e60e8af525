/*
 * Checks ReleaseModel's derived display values: the release-candidate test and the size and date
 * texts shown with the changelog.
 */
using System.Globalization;
using System.Threading;
using ixmeVex.Updater.Models;
using Xunit;

namespace ixmeVex.Updater.Tests
{
    public class ReleaseModelTests
    {
        [Theory]
        [InlineData(true, "main", "2.0.0", true)]
        [InlineData(false, "rC", "2.0.0", true)]
        [InlineData(false, "main", "2.0.0-RC1", true)]
        [InlineData(false, "main", "2.0.rc2", true)]
        [InlineData(false, "main", "2.0.0", false)]
        public void CheckIsRcReadsFlagChannelAndVersion(bool isRc, string channel, string version, bool expected)
        {
            // Any one sign is enough: the flag, a channel of "rc" in any case, or "rc" in any case
            // inside the version; only the last row has none.
            Assert.Equal(expected, new ReleaseModel { IsRc = isRc, Channel = channel, Version = version }.CheckIsRc);
        }

        [Fact]
        public void SizeAndDateAreFormattedForTheChangelog()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            Assert.Equal(string.Empty, new ReleaseModel { FileSize = 0 }.FormattedSize);
            // 15728640 is 15 × 1024 × 1024, so size is shown in binary megabytes with one decimal,
            // a dot under the invariant culture.
            Assert.Equal("15.0 MB", new ReleaseModel { FileSize = 15728640 }.FormattedSize);
            // The clock time stays as written beside its offset, not shifted to UTC; text that
            // does not parse is shown unchanged.
            Assert.Equal("2026-03-05 14:30", new ReleaseModel { ReleaseDate = "2026-03-05T14:30:00+02:00" }.FormattedReleaseDate);
            Assert.Equal("next week", new ReleaseModel { ReleaseDate = "next week" }.FormattedReleaseDate);
        }
    }
}
