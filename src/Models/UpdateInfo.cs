using System;
using System.Collections.Generic;

namespace CydeTec.Models
{
    /// <summary>
    /// One entry of the update feed, read from JSON.
    /// </summary>
    public class UpdateInfo
    {
        public string LatestVersion { get; set; } = "";
        public string Title { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public List<string> Changelog { get; set; } = new List<string>();
        public string DownloadUrlX64 { get; set; } = "";
        public string DownloadUrlX86 { get; set; } = "";

        /// <summary>
        /// Picks by the bitness of this process, so a 32-bit build on a 64-bit Windows gets x86.
        /// </summary>
        public string GetDownloadUrlForCurrentArch() => Environment.Is64BitProcess ? DownloadUrlX64 : DownloadUrlX86;

        public string GetArchitectureName() => Environment.Is64BitProcess ? "x64" : "x86";
    }
}
