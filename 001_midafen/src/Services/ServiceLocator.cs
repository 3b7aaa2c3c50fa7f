using Xamarin.Forms;

namespace midafen.Services
{
    /// <summary>
    /// Shorthand for DependencyService.Get.
    /// </summary>
    public static class ServiceLocator
    {
        public static T Get<T>() where T : class
        {
            return DependencyService.Get<T>();
        }
    }
}
