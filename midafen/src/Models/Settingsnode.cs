/*
 * Content node in a settings tree: identity and parent ids, display fields, HTML or URL content,
 * listing and search flags, and child nodes.
 */
using System.Collections.Generic;

namespace midafen.Models
{
    public class Settingsnode
    {
        public int parentid { get; set; }
        public int nodeid { get; set; }
        public string title { get; set; }
        public string alias { get; set; }
        public string icon { get; set; }
        public string type { get; set; }
        /// <summary>
        /// sortorder is a string here, whereas Tool.sortorder is an int.
        /// </summary>
        public string sortorder { get; set; }
        public string templateid { get; set; }
        public string html { get; set; }
        public string path { get; set; }
        public string url { get; set; }
        public string searchkeywords { get; set; }
        public bool listchildren { get; set; }
        public bool groupalphabetically { get; set; }
        public bool showsearchfilter { get; set; }
        public bool showaspageview { get; set; }
        public bool ignoresearch { get; set; }
        public bool displayasmodal { get; set; }
        public string externalurl { get; set; }
        /// <summary>
        /// The children are Node items, not Settingsnode items.
        /// </summary>
        public List<Node> nodes { get; set; }
    }
}
