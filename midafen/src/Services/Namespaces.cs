// NodeView.xaml.cs imports midafen.Services and Views/Toolkit.xaml.cs midafen.Services.DataRepository; nothing of
// either is used, so they hold no type but these markers.
namespace midafen.Services
{
    internal static class NamespaceMarker { }
}

namespace midafen.Services.DataRepository
{
    internal static class NamespaceMarker { }
}
