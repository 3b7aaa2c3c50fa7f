// Stand-in for Prism.Forms' Prism.Navigation: INavigationService over Xamarin.Forms navigation by registered
// page name, NavigationParameters, INavigatedAware and INavigationAware.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity;
using Xamarin.Forms;

namespace Prism.Navigation
{
    /// <summary>
    /// A plain dictionary here; Prism's NavigationParameters can also be built from a query string
    /// and offers GetValue&lt;T&gt;.
    /// </summary>
    public interface INavigationParameters : IDictionary<string, object> { }

    public class NavigationParameters : Dictionary<string, object>, INavigationParameters { }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);
        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware { }

    public interface INavigationService
    {
        /// <summary>Pushes a new page of the type registered under <paramref name="name"/>; false if none or on failure.</summary>
        Task<bool> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        /// <summary>Pops this page (modal or from its navigation stack); false if there is nothing to go back to.</summary>
        Task<bool> GoBackAsync();
    }

    /// <summary>The navigation service handed to the view model of one view (the page is the view or its nearest parent page).</summary>
    internal sealed class PageNavigationService : INavigationService
    {
        private readonly IUnityContainer container;
        private readonly Element view;

        public PageNavigationService(IUnityContainer container, Element view)
        {
            this.container = container;
            this.view = view;
        }

        private Page Page
        {
            get
            {
                for (var e = view; e != null; e = e.Parent)
                    if (e is Page p) return p;
                return null;
            }
        }

        public async Task<bool> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                var current = Page;
                // The whole name is looked up as one registration, so a Prism navigation URI such
                // as "A/B" or one with a query string fails here unless registered under that
                // exact text.
                if (current == null || string.IsNullOrEmpty(name) || !container.IsRegistered(typeof(object), name)) return false;
                if (!(container.Resolve<object>(name) is Page target)) return false;
                parameters = parameters ?? new NavigationParameters();
                if (useModalNavigation ?? !(current.Parent is NavigationPage))
                    await current.Navigation.PushModalAsync(target, animated);
                else
                    await current.Navigation.PushAsync(target, animated);
                (current.BindingContext as INavigatedAware)?.OnNavigatedFrom(parameters);
                (target.BindingContext as INavigatedAware)?.OnNavigatedTo(parameters);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> GoBackAsync()
        {
            try
            {
                var page = Page;
                if (page == null) return false;
                var nav = page.Navigation;
                Page top = page.Parent is NavigationPage np ? np : page;
                Page previous;
                var modals = nav.ModalStack;
                var stack = nav.NavigationStack;
                if (stack.Count > 1 && stack[stack.Count - 1] == page)
                {
                    previous = stack[stack.Count - 2];
                    await nav.PopAsync();
                }
                else if (modals.Count > 0 && modals[modals.Count - 1] == top)
                {
                    previous = modals.Count > 1 ? modals[modals.Count - 2] : Application.Current?.MainPage;
                    await nav.PopModalAsync();
                }
                else return false;
                if (previous is NavigationPage prevNav) previous = prevNav.CurrentPage;
                var parameters = new NavigationParameters();
                (page.BindingContext as INavigatedAware)?.OnNavigatedFrom(parameters);
                (previous?.BindingContext as INavigatedAware)?.OnNavigatedTo(parameters);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
