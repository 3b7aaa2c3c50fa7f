namespace midafen
{
    /// <summary>
    /// Unread alert count for the bell badge.
    /// </summary>
    public class AlertBadgeModel
    {
        public int ToolkitId { get; set; }
        public int Count { get; set; }
    }
}
