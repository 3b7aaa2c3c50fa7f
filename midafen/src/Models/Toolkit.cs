/*
 * SQLite row for a toolkit with display, splash screen, key, size and auto-download settings, plus
 * in-memory lists of its tools, tool nodes and alerts.
 */
using System.Collections.Generic;
using SQLite;
namespace midafen.Models
{
    [Table("Toolkit")]
    public class Toolkit
    {
        public int nodeid { get; set; }
        public string title { get; set; }
        public string alias { get; set; }
        public int sortorder { get; set; }
        public string splashscreen { get; set; }
        public bool alwaysshowsplashscreen { get; set; }
        public string key { get; set; }
        public int size { get; set; }
        public bool autoDownloadToolkit { get; set; }
        /// <summary>
        /// Lists marked Ignore are not stored as columns and must be filled separately after a row
        /// is read.
        /// </summary>
        [Ignore]
        public List<ToolOnline> tools { get; set; }
        [Ignore]
        public List<object> toolnodes { get; set;}
        [Ignore]
        public List<Alert> alerts { get; set; }
    }
}
