/*
 * SQLite row describing a downloadable tool, keyed by nodeid: where to get it, plus its version,
 * size, status and dates.
 */
using SQLite;
namespace midafen.Models
{
    [Table("ToolOnline")]
    public class ToolOnline
    {
        [PrimaryKey]
        public int nodeid { set; get; }
        public string title { set; get; }
        public string alias { set; get; }
        public string downloadurl { set; get; }
        /// <summary>
        /// version is an int here, whereas Tool.version is a string.
        /// </summary>
        public int version { set; get; }
        public string icon { set; get; }
        public int toolkitid { set; get; }
        public int sortorder { set; get; }
        public string status { set; get; }
        public string dateadded { set; get; }
        public string dateupdated { set; get; }
        public int size { set; get; }
    }
}
