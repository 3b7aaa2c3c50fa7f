namespace midafen
{
    /// <summary>
    /// Menu sections; the names are the strings stored in MenuListItem.Section.
    /// </summary>
    public enum Section
    {
        Toolkit,
        Settings,
        Pin
    }
}
