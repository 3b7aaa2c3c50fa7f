/*
 * SQLite row for a tool that belongs to a toolkit through toolkitid, holding its content; the node
 * lists live only in memory.
 */
using System.Collections.Generic;
using SQLite;

namespace midafen.Models
{
    [Table("Tool")]
    public class Tool
    {
        /// <summary>
        /// nodeid is the table key, so two tools cannot share one nodeid in the table.
        /// </summary>
        [PrimaryKey]
        public int nodeid { get; set; }
        public int toolkitid { get; set; }
        public string title { get; set; }
        public string alias { get; set; }        
        public string version { get; set; }
        public string icon { get; set; }
        public string searchkeywords { get; set; }        
        public int sortorder { get; set; }        
        public string html { get; set; }
        public string url { get; set; }
        public string date { get; set; }
        public bool ignoresearch { get; set; }
        /// <summary>
        /// Ignored lists are not stored as columns and come back null when a row is read from the
        /// table.
        /// </summary>
        [Ignore]
        public List<Node> nodes { get; set; }
        [Ignore]
        public List<Node> resourcesnodes { get; set; }
        [Ignore]
        public List<Node> settingsnodes { get; set; }

    }
}
