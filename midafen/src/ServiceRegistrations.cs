using Xamarin.Forms;

// The shared services, handed out by DependencyService like the platform ones.
[assembly: Dependency(typeof(midafen.DataRepositoryService))]
[assembly: Dependency(typeof(midafen.DatabaseService))]
[assembly: Dependency(typeof(midafen.DownloadService))]
