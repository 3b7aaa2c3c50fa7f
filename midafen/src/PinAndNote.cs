namespace midafen
{
    /// <summary>
    /// A row of the pin and note union; type is "Pin", "Note" or "Both".
    /// </summary>
    public class PinAndNote
    {
        public int nodeid { get; set; }
        public string url { get; set; }
        public string title { get; set; }
        public int toolkitid { get; set; }
        public string type { get; set; }
        public string date { get; set; }
    }
}
