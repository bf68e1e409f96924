/*
 * Plain data holders for the launcher's UI: game profiles, mods listed remotely, mods on disk and
 * download rows, each with settable properties for binding. The only logic is in read-only helpers
 * that derive a display initial or a shortened download count.
 */
using System;
using System.Collections.Generic;

namespace DrareNo
{
    public class ProfileItem
    {
        public string Name { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }
        public int ModCount { get; set; }
        public string LastPlayed { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// The first character upper-cased, or H when Name is null or empty.
        /// </summary>
        public string Initial { get { return string.IsNullOrEmpty(Name) ? "H" : Name.Substring(0, 1).ToUpper(); } }
    }

    public class RemoteModItem
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Changelog { get; set; }
        public string Category { get; set; }
        public string ModType { get; set; }
        public string GameVersion { get; set; }
        public List<string> CompatibleVersions { get; set; }
        public List<string> Dependencies { get; set; }
        public List<string> Conflicts { get; set; }
        public string Version { get; set; }
        public long Downloads { get; set; }
        public string Bucket { get; set; }
        public string DownloadUrl { get; set; }
        public bool IsInstalling { get; set; }
        public int Progress { get; set; }
        public double SpeedKbps { get; set; }
        public bool IsInstalled { get; set; }

        /// <summary>
        /// The three lists start empty rather than null.
        /// </summary>
        public RemoteModItem() {
            CompatibleVersions = new List<string>();
            Dependencies = new List<string>();
            Conflicts = new List<string>();
        }

        /// <summary>
        /// Same rule as in ProfileItem, with M as the fallback.
        /// </summary>
        public string Initial { get { return string.IsNullOrEmpty(Name) ? "M" : Name.Substring(0, 1).ToUpper(); } }
        public string DownloadsFormatted {
            get {
                // Millions keep one decimal and thousands none: 1,240,000 shows as 1.2M, 15,400 as
                // 15K and 999 as 999.
                if (Downloads >= 1000000) return (Downloads / 1000000.0).ToString("0.0") + "M";
                if (Downloads >= 1000) return (Downloads / 1000.0).ToString("0") + "K";
                return Downloads.ToString();
            }
        }
    }

    public class LocalModItem
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string FolderPath { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Same rule again, with P as the fallback.
        /// </summary>
        public string Initial { get { return string.IsNullOrEmpty(Name) ? "P" : Name.Substring(0, 1).ToUpper(); } }
    }

    public class DownloadTaskItem
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public int Progress { get; set; }
        public string SpeedText { get; set; }
    }
}
