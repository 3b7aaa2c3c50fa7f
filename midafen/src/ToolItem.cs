namespace midafen
{
    /// <summary>
    /// A tool tile; icon is relative to the web root.
    /// </summary>
    public class ToolItem
    {
        public int nodeid { get; set; }
        public string title { get; set; }
        public string icon { get; set; }
    }
}
