/*
 * Contract for turning any object into a JSON string.
 */
namespace midafen
{
    public interface IJsonConvert
    {
        string ToJson(object obj);
    }
}
