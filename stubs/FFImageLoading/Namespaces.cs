// Stand-in for FFImageLoading (Xamarin.FFImageLoading, .Forms, .Transformations): the project only imports
// these namespaces, so each holds one internal marker type.
namespace FFImageLoading { internal static class NamespaceMarker { } }

namespace FFImageLoading.Forms { internal static class NamespaceMarker { } }

namespace FFImageLoading.Transformations { internal static class NamespaceMarker { } }
