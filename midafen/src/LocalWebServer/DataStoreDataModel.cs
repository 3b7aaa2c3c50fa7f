/*
 * Request body holding one string: raw for save, base64 JSON for the mail routes.
 */
namespace midafen.LocalWebServer
{
    public class DataStoreDataModel
    {
        public string data { get; set; }
    }
}
