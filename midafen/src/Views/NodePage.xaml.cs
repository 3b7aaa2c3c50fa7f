/*
 * Shows a page whose Browser WebView displays inline HTML, with the view model's BaseUrl as the
 * base address. The source is set in the constructor. It is replaced with a new one whenever the
 * current source raises PropertyChanged after a binding-context change. The lifecycle overrides
 * only log, and only when a NodePageViewModel is bound.
 */
using midafen.Helpers;
using midafen.ViewModels;
using Xamarin.Forms;

namespace midafen.Views
{
    public partial class NodePage : ContentPage
    {

        public NodePageViewModel ViewModel => BindingContext as NodePageViewModel;
        public NodePage()
        {
            InitializeComponent();

            // With no NodePageViewModel bound, the Browser keeps whatever source
            // InitializeComponent gave it.
            if (ViewModel != null)
            {
                ViewModel.FileService.ConsoleWrite($"NodePage constructor");
                Browser.Source = new HtmlWebViewSource
                {
                    Html = "<html><body><h1>Xamarin.Forms</h1><p>Welcome to WebView1</p></body></html>",
                    BaseUrl = ViewModel.BaseUrl
                };
                BindingContext = ViewModel;
            }
            
            
            ViewModel?.AnalyticsService.LogEvent($"{Device.RuntimePlatform.ToString()} : NodeView", "Title",ViewModel.Title);
        }

        protected override void OnBindingContextChanged()
        {
            ViewModel?.FileService.ConsoleWrite($"NodePage OnBindingContextChanged");
            base.OnBindingContextChanged();
            
            if (Browser != null)
            {
                // The source shares the page's binding context, so its bindings resolve against
                // the same view model.
                Browser.Source.BindingContext = BindingContext;
                // A handler is added on every binding-context change; the replacement source built
                // inside gets neither this handler nor the binding context.
                Browser.Source.PropertyChanged += (sender, e) =>
                {
                	if (ViewModel != null)
                    {
                    	ViewModel.FileService.ConsoleWrite($"NodePage PropertyChanged");
                        Browser.Source = new HtmlWebViewSource()
                        {
                            Html = "<html><body><h1>Xamarin.Forms</h1><p>Welcome to WebView2.</p></body></html>",
                            BaseUrl = ViewModel.BaseUrl
                        };
                    }
                };
            }
        }

        protected override void OnDisappearing()
        {
        	if (ViewModel != null)
                ViewModel.FileService.ConsoleWrite($"NodePage OnDisappearing");
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
        	if (ViewModel != null)
                ViewModel.FileService.ConsoleWrite($"NodePage OnAppearing");

            base.OnAppearing();
        }
    }
}
