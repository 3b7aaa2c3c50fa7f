namespace midafen
{
    /// <summary>
    /// Per-owner in-memory cache. No member of it is used yet.
    /// </summary>
    public class Cache
    {
    }
}
