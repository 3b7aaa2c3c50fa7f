namespace midafen
{
    /// <summary>
    /// One row of the search list; a higher rank is a better match.
    /// </summary>
    public class SearchResultItem
    {
        public int nodeid { get; set; }
        public int toolid { get; set; }
        public int toolkitid { get; set; }
        public string title { get; set; }
        public string icon { get; set; }
        public int rank { get; set; }
    }
}
