// Stand-in for Prism.Unity.Forms' Prism.Unity.PrismApplication and Prism.Forms' Prism.IPlatformInitializer.
// The container is the served Unity package; the base ctor builds it, registers the IEventAggregator
// singleton, runs the platform's RegisterTypes, then the app's RegisterTypes, then OnInitialized.
using System;
using Prism.Events;
using Prism.Ioc;
using Unity;
using Unity.Injection;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : Xamarin.Forms.Application
    {
        private static readonly object gate = new object();
        private static IUnityContainer current;

        /// <summary>The container of the latest PrismApplication (a bare one with only the aggregator if none was made).</summary>
        internal static IUnityContainer CurrentContainer
        {
            get { lock (gate) return current ?? (current = CreateContainer()); }
        }

        protected PrismApplication(IPlatformInitializer initializer = null)
        {
            var container = CreateContainer();
            lock (gate) current = container;
            var registry = new UnityContainerRegistry(container);
            initializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();

        private static IUnityContainer CreateContainer()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            return container;
        }

        private sealed class UnityContainerRegistry : IContainerRegistry
        {
            private readonly IUnityContainer container;

            public UnityContainerRegistry(IUnityContainer container) => this.container = container;

            public IContainerRegistry Register(Type from, Type to, string name)
            {
                // Pages are built with their parameterless constructor (NavigationPage also has a (Page) one).
                if (typeof(Xamarin.Forms.Page).IsAssignableFrom(to) && to.GetConstructor(Type.EmptyTypes) != null)
                    container.RegisterType(from, to, name, new InjectionConstructor());
                else
                    container.RegisterType(from, to, name);
                return this;
            }
        }
    }
}
