namespace midafen
{
    /// <summary>
    /// Id is the toolkit, the tool, or -1 for the settings package.
    /// </summary>
    public class ProgressMessage
    {
        public int Id { get; set; }
        public float Progress { get; set; }
    }
}
