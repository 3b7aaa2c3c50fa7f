/*
 * A disclaimer page that shows the view model's HTML in a web view filling the page. LoadView
 * needs the binding context set first. It expands hash tags through the file service, swaps a new
 * HybridWebView into a layout that is kept between calls, sets that layout as the content and logs
 * an analytics event with the title. A missing view model or empty HTML changes nothing.
 */
using Prism.Commands;
using Xamarin.Forms;
using Plugin.SimpleAudioPlayer;
using midafen.Controls;
using midafen.ViewModels;

namespace midafen.Views
{
	public class DisclaimerView : BasePage
	{
		RelativeLayout _pageLayout;
		HybridWebView _webView;

		bool isFirstLoad;

		public DisclaimerViewModel ViewModel => BindingContext as DisclaimerViewModel;

		public DisclaimerView ()
		{
			Title = " ";
			isFirstLoad = true;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			if (ViewModel != null) {
				if (isFirstLoad) {
					isFirstLoad = false;
				}
			}
		}

		public void LoadView() {
			// The RelativeLayout is built on the first LoadView and reused after that.
			if (_pageLayout == null) {
				_pageLayout = new RelativeLayout {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
				};
			}
			if (ViewModel != null) {
				if (!string.IsNullOrEmpty(ViewModel.HtmlString)) {
					string sourceString = ViewModel.HtmlString;
					// The emptiness check in LoadWebView runs on the replaced text, so a result
					// that comes out empty adds no web view.
					sourceString = ViewModel.FileService.ReplaceHashTags(sourceString);
					LoadWebView (sourceString);
					Content = _pageLayout;
					ViewModel.AnalyticsService.LogEvent (Device.RuntimePlatform.ToString() + " : DisclaimerView",
						"Title",ViewModel.Title
					);
				}
			}
		}

		void LoadWebView(string html) {

			if (!string.IsNullOrEmpty (html)) {

				// The layout is reused, so the web view of an earlier LoadView is replaced.
				_pageLayout.Children.Remove (_webView);
				_webView = new HybridWebView {
					ViewModel = ViewModel,
					Html = html,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand
				};

				_pageLayout.BackgroundColor = Color.White;
				// Constant zero offsets plus the parent's width and height make the web view cover
				// the whole layout; the size lambdas run again on each layout pass.
				_pageLayout.Children.Add(_webView, 
					Constraint.Constant (0),
					Constraint.Constant (0),
					Constraint.RelativeToParent ((parent) => parent.Bounds.Width),
					Constraint.RelativeToParent ((parent) => parent.Bounds.Height));

				ViewModel.FileService.ConsoleWrite("DisclaimerView LoadWebView");
			}
		}

	}
}
