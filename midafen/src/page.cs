namespace midafen
{
    /// <summary>
    /// A row of the full-text table "pages"; every column is read as text.
    /// </summary>
    public class page
    {
        public string nodeid { get; set; }
        public string toolkitid { get; set; }
        public string toolid { get; set; }
        public string title { get; set; }
        public string keywords { get; set; }
        public string body { get; set; }
    }
}
