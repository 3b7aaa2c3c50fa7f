namespace midafen.Data
{
    /// <summary>
    /// File name of the app database (see DatabaseService).
    /// </summary>
    public static class DatabaseNames
    {
        public const string Main = Common.DatabaseName;
    }
}
