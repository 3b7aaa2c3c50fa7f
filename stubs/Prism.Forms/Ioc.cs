// Stand-in for Prism's Prism.Ioc: IContainerRegistry and the RegisterForNavigation<TView> extension.
using System;
using Xamarin.Forms;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        /// <summary>Registers <paramref name="to"/> for <paramref name="from"/> under <paramref name="name"/>.</summary>
        IContainerRegistry Register(Type from, Type to, string name);
    }

    public static class IContainerRegistryExtensions
    {
        /// <summary>Registers the page type for navigation under <paramref name="name"/> (default: the class name).</summary>
        public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null) where TView : Page
            => containerRegistry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
    }
}
