/*
 * Static wrappers forward page views, events and exceptions to the IGAService implementation. The
 * service is resolved from DependencyService on every call rather than cached.
 */
using Xamarin.Forms;

namespace midafen
{
    public static class GASCall
    {
        public static void Track_App_Page(string PageNameToTrack)
        {
            DependencyService.Get<IGAService>().Track_App_Page(PageNameToTrack);
        }
        public static void Track_App_Event(string GAEventCategory, string EventToTrack)
        {
            DependencyService.Get<IGAService>().Track_App_Event(GAEventCategory, EventToTrack);
        }
        public static void Track_App_Exception(string ExceptionMessageToTrack, bool isFatalException)
        {
            DependencyService.Get<IGAService>().Track_App_Exception(ExceptionMessageToTrack, isFatalException);
        }
    }

}
