// Stand-in for Prism.Forms' Prism.Services namespace: the project only imports it, so it holds one marker type.
namespace Prism.Services
{
    internal static class NamespaceMarker { }
}
