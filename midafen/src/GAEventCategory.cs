/*
 * Holds fixed analytics event-category names; the setters are empty, so assignments are ignored.
 */
namespace midafen
{
    public struct GAEventCategory
    {
        public static string CountButton { get { return "Count Button"; } set { } }
        public static string Login { get { return "Login"; } set { } }
        public static string Logout { get { return "Logout"; } set { } }
    }
}
