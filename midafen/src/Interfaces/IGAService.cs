/*
 * Contract for reporting app pages, events and exceptions, with a fatal flag.
 */
namespace midafen
{
    public interface IGAService
    {
        void Track_App_Page(string page);
        void Track_App_Event(string category, string evt);
        void Track_App_Exception(string msg, bool isFatal);
    }
}
