/*
 * Contract for logging named events, alone or with one key and value.
 */
namespace midafen.Interfaces
{
    public interface IAnalyticsService
    {
        void LogEvent(string name);
        void LogEvent(string name, string key, string value);
    }
}
