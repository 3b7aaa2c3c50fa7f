using Xamarin.Forms;

namespace midafen.Services.DataRepository
{
    /// <summary>
    /// The registered data repository.
    /// </summary>
    public static class RepositoryLocator
    {
        public static IDataRepositoryService Current => DependencyService.Get<IDataRepositoryService>();
    }
}
