/*
 * Describes one release from the versions list and derives display text from it. The derived text
 * covers a release-candidate test, a reformatted date, a size in megabytes, and a title that
 * combines the version, the RC marker and the size.
 */
using System;

namespace ixmeVex.Updater.Models
{
    [Serializable]
    public class ReleaseModel
    {
        public string Version { get; set; } = string.Empty;
        public string Channel { get; set; } = "main";
        public bool IsRc { get; set; }
        public string ReleaseDate { get; set; } = string.Empty;
        public string Changelog { get; set; } = string.Empty;
        public long FileSize { get; set; }

        /// <summary>
        /// Dynamic and fault-tolerant check to determine if this release is an RC build.
        /// Checks the explicit IsRc flag, the Channel string, or parses the Version label.
        /// </summary>
        public bool CheckIsRc
        {
            get
            {
                if (IsRc) return true;
                if (string.Equals(Channel, "rc", StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrEmpty(Version))
                {
                    // The search is case-insensitive and matches anywhere in the string, so
                    // "2.1.0-rc1", "2.1.RC" and "1.0-rcx" all count as RC builds.
                    if (Version.IndexOf("-rc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        Version.IndexOf(".rc", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public string FormattedReleaseDate
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ReleaseDate)) return string.Empty;
                // DateTimeOffset is tried first so any offset in the text is parsed with the
                // value. DateTime is the fallback, and text that neither can parse is returned
                // unchanged.
                if (DateTimeOffset.TryParse(ReleaseDate, out var dto))
                {
                    return dto.ToString("yyyy-MM-dd HH:mm");
                }
                if (DateTime.TryParse(ReleaseDate, out var dt))
                {
                    return dt.ToString("yyyy-MM-dd HH:mm");
                }
                return ReleaseDate;
            }
        }

        public string FormattedSize
        {
            get
            {
                if (FileSize <= 0) return string.Empty;
                // 1048576 is the number of bytes in a mebibyte, so 5,767,168 bytes gives 5.5 and
                // is shown as "5.5 MB".
                var mb = FileSize / 1048576.0;
                return $"{mb:0.0} MB";
            }
        }

        public string DisplayTitle
        {
            get
            {
                // Example: Version "2.0-rc1" with FileSize 5767168 gives "Version 2.0-rc1 [RC]
                // (5.5 MB)". With FileSize 0 the size part is dropped.
                var rcSuffix = CheckIsRc ? " [RC]" : "";
                if (!string.IsNullOrEmpty(FormattedSize))
                {
                    return $"Version {Version}{rcSuffix} ({FormattedSize})";
                }
                return $"Version {Version}{rcSuffix}";
            }
        }
    }
}
