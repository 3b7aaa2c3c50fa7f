/*
 * Shows the app's sign-in screen and picks one of three flows from the AUTH_MODE constant: an
 * AuthService sign-in for "adal", a WebView that follows a browser sign-in to a configured return
 * URL for "basic" or "saml2", or a username and password form posted to an API for any other
 * value. OnAppearing starts the first attempt, and a cancelled or denied adal result swaps in a
 * panel with a login button. Every successful flow stores Settings.TokenExpiryDate as now plus
 * TOKEN_EXPIRY_PERIOD_IN_MINUTES before moving on. The page keeps its progress in private fields:
 * the web-flow step flags, the expiry and reminder flags, and the last authentication result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using midafen.Controls;
using midafen.Helpers;
using midafen.ViewModels;
using ModernHttpClient;
using Plugin.Connectivity;
using Prism.Commands;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace midafen.Views
{
	public partial class LoginPage : ContentPage
	{
		/// <summary>
		/// The expiry and reminder flags are read once, here; only adalloginAsync changes
		/// _hasexpired afterwards.
		/// </summary>
		public LoginPage()
		{
			InitializeComponent();
			NavigationPage.SetHasNavigationBar(this, false);
			_hasexpired = Settings.HasTokenExpired;
			_reminderdue = Settings.IsReminderDue;
		}

		/// <summary>
		/// Web-flow progress: _step1 is set when the WebView is built and on the sign-in URL, and
		/// Navigated finishes sign-in only when _step1 and _step4 are both set.
		/// </summary>
		bool _step1;
		bool _step2;
		bool _step3;
		bool _step4;
		bool _hasexpired;
		bool _reminderdue;

		/// <summary>
		/// Unknown means no AuthService attempt has been made yet, which is what lets OnAppearing
		/// start one.
		/// </summary>
		AuthenticationResultCode _sc = AuthenticationResultCode.Unknown;
		/// <summary>
		/// Makes OnAppearing run its flow once; adalloginAsync sets it back to true, so a later
		/// appearance re-checks _sc without calling loadviewAsync again, because _sc is no longer
		/// Unknown.
		/// </summary>
		bool _firsttimeload = true;

		RelativeLayout loadingpanel;
		WebView _webview;

		public LoginPageViewModel ViewModel => BindingContext as LoginPageViewModel;

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			if (ViewModel != null)
			{
				if (_firsttimeload)
				{
					_firsttimeload = false;
					if (AuthenticationResultCode.Unknown == _sc) // preform authentication first.
					{
						await loadviewAsync();
					}

					// Checked after the await, so the first adal result decides whether the
					// fallback panel is shown; the basic flows leave _sc Unknown and never reach
					// it.
					if (AuthenticationResultCode.Cancelled == _sc || AuthenticationResultCode.Denied == _sc)
					{
						Content = null; // remove controls first to let exit 
						adalUI();
					}
				}
			}
		}

		async Task continueAsync()
		{
			await App.StartAutoDownload(0);
		}

		async Task  loadviewAsync()
		{
			// ToLower makes the match case-insensitive; any unrecognised value falls through to
			// the API form.
			var authmode = ConstantsService.GetConstant("AUTH_MODE").ToLower();

			if (authmode == "adal")
			{
				 await adalloginAsync();

			}
			else if (authmode == "basic" || authmode == "saml2")
			{
				basicweblogin();
			}
			else
			{
				basicAPIlogin();
			}
		}

		/// <summary>
		/// Repeats only while the token is expired: with network it makes one attempt and stops on
		/// any result; without network it alerts and, if expired, tries again. When the token is
		/// still valid, a missing network ends after one alert.
		/// </summary>
		private async Task adalloginAsync()
		{
			var authservice = new AuthService();
			do
			{
				App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("reachability.example", 80, 2000);
				if (App.IsConnected)
				{
					_sc = await authservice.Authenticate();
					// Re-arms OnAppearing so a Cancelled or Denied result can bring up the adal
					// panel on the next appearance.
					_firsttimeload = true;
					if (AuthenticationResultCode.Success != _sc)
						break;
					
					Content = null; // remove controls first to let exit 
					// Expiry is now plus the configured minutes, so 43200 gives thirty days ahead;
					// Convert.ToInt32 throws if the constant is not a number.
					Settings.TokenExpiryDate = DateTime.SpecifyKind(DateTime.Now.AddMinutes(Convert.ToInt32(ConstantsService.GetConstant("TOKEN_EXPIRY_PERIOD_IN_MINUTES"))), DateTimeKind.Utc);
					// Clearing the flag ends the loop and lets the check below call continueAsync.
					_hasexpired = false;
					break;
				}
				else
				{
					await DisplayAlert("Error", "Unable to find Network, Network is required", "RETRY");
					App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("reachability.example", 80, 2000);
				}

			} while (_hasexpired);

			// only a completed sign-in goes on; a cancelled one leaves the renew/skip choice to the user
			if (!_hasexpired && AuthenticationResultCode.Success == _sc)
				await continueAsync();
		}

		private void adalUI()
		{

			var ui = new ADALLoginView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
			ui.FindByName<StackLayout>("header").BackgroundColor = App.MainColor;
			var loginbutton = ui.FindByName<Button>("loginbutton");
			var continuebutton = ui.FindByName<Button>("skipbutton");

			var message = ui.FindByName<Label>("main_message");
			continuebutton.BackgroundColor = App.FABColor;

			// The renewal message and the skip button appear only when a reminder is due and the
			// token is still valid; otherwise sign-in is required.
			if (_reminderdue == true && _hasexpired == false)
			{
				// Days is the whole-day part of the period, so 43200 minutes gives 30 and 1500
				// gives 1.
				var time = TimeSpan.FromMinutes(Convert.ToInt32(ConstantsService.GetConstant("TOKEN_EXPIRY_PERIOD_IN_MINUTES")));
				var days2expire = time.Days;
				var expiredate = Settings.TokenExpiryDate.ToString("ddd, dd MMM yyyy");

				message.Text = string.Format("Your app login lasts {0} days and will expire on {1}.", days2expire, expiredate);
				continuebutton.IsVisible = true;
				loginbutton.Text = "Renew signin now";
			}
			else
			{
				message.Text = "Authentication is required for this app.";
				continuebutton.IsVisible = false;

			}
			loginbutton.BackgroundColor = App.FABColor;

			var panel = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.White };

			panel.Children.Add(ui);

			var pagelayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Gray };

			// Centres a box 60% of the page wide and 250 high: for a 1000 by 800 page, x is 500 -
			// 300 = 200 with width 600, and y is 400 - 125 = 275.
			pagelayout.Children.Add(
			  panel,
			  Constraint.RelativeToParent((RelativeLayout p) => { return (pagelayout.Width / 2) - pagelayout.Width * 0.6 / 2; }),
			  Constraint.RelativeToParent((RelativeLayout p) => { return (pagelayout.Height / 2) - 125; }),
			  Constraint.RelativeToParent((RelativeLayout p) => { return pagelayout.Width * 0.6; }),
			  Constraint.RelativeToParent((RelativeLayout p) => { return 250; }));

			loginbutton.Clicked += async (sender, e) => {
				await adalloginAsync();
			};

			continuebutton.Clicked += async (sender, e) => {
				await continueAsync();
			};

			Content = pagelayout;

		}

		private void basicAPIlogin()
		{

			var basiclogin = new BasicLoginView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
			basiclogin.FindByName<StackLayout>("header").BackgroundColor = App.MainColor;


			var loginbutton = basiclogin.FindByName<Button>("loginbutton");
			loginbutton.BackgroundColor = App.FABColor;

			loginbutton.Clicked += async (sender, e) => {

				var target = ConstantsService.GetConstant("ADHOC_AUTH_API_URL");
				// If the URL or either field is empty, the click does nothing and shows no
				// message.
				if (!string.IsNullOrEmpty(target))
				{
					var password = basiclogin.FindByName<Entry>("password").Text;
					var username = basiclogin.FindByName<Entry>("username").Text;
					if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
					{
						App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("reachability.example", 80, 2000);
						if (App.IsConnected)
						{
							using (var client = new HttpClient(new NativeMessageHandler()))
							{
								var credentials = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", username }, { "password", password } });
								HttpResponseMessage answer;
								// Only the post is guarded; an exception is reported as a network
								// problem and ends the click without touching settings.
								try
								{
									answer = await client.PostAsync(target, credentials);
								}
								catch (Exception)
								{
									await DisplayAlert("Error", "Unable to find Network, Network is required ", "RETRY");
									return;
								}
								var stream = await answer.Content.ReadAsStreamAsync();
								using (var reader = new System.IO.StreamReader(stream))
								{
									var authreturn = await reader.ReadToEndAsync();
									// Success is decided by the response body alone: any text
									// containing "true" counts.
									if (authreturn.Contains("true"))
									{
										Settings.TokenExpiryDate = DateTime.SpecifyKind(DateTime.Now.AddMinutes(Convert.ToInt32(ConstantsService.GetConstant("TOKEN_EXPIRY_PERIOD_IN_MINUTES"))), DateTimeKind.Utc);
										// This flow moves on through the view model's
										// ContinueCommand rather than continueAsync.
										ViewModel.ContinueCommand.Execute();
									}
								}
							}
						}
						else
						{
							await DisplayAlert("Error", "Unable to find Network, Network is required ", "RETRY");
							App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("reachability.example", 80, 2000);
						}
					}
				}
			};

			var pagelayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Gray };
			var panel = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.White };
			panel.Children.Add(basiclogin);

			pagelayout.Children.Add(
				panel,
				Constraint.RelativeToParent((RelativeLayout p) => { return pagelayout.Width / 2 - pagelayout.Width * 0.6 / 2; }),
				Constraint.RelativeToParent((RelativeLayout p) => { return pagelayout.Height / 2 - 125; }),
				Constraint.RelativeToParent((RelativeLayout p) => { return pagelayout.Width * 0.6; }),
				Constraint.RelativeToParent((RelativeLayout p) => { return 250; }));

			Content = pagelayout;
		}

		private void basicweblogin()
		{
			// Clearing cookies first means the cookie check in Navigated can only be met by a
			// session from this sign-in.
			DependencyService.Get<IFileService>().ClearAllCookies();
			_webview = new WebView
			{
				ClassId = "CookieWebView",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Source = "https://portal.example/AuthServices/Signin"
			};
			_step1 = true;

			// Every navigation re-checks reachability before marking steps; URLs matching no
			// pattern leave the flags unchanged.
			_webview.Navigating += async (sender, e) =>
			{
				App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("reachability.example", 80, 2000);
				loadingpanel.IsVisible = true;
				if (App.IsConnected)
				{

					DependencyService.Get<IFileService>().ConsoleWrite($"e.Urld: {e.Url}");
					if (e.Url == "https://portal.example/AuthServices/Signin")
					{
						_step1 = true;
					}

					if (e.Url.StartsWith("https://weblogin.example", StringComparison.CurrentCultureIgnoreCase))
					{
						_step2 = true;
					}

					if (e.Url.StartsWith("https://portal.example/AuthServices/Acs", StringComparison.CurrentCultureIgnoreCase))
					{
						_step3 = true;
					}

					// The return URL must equal BASIC_AUTH_RETURN_URL, or start with
					// BASIC_AUTH_RETURN_URL2 when that constant is set.
					if (e.Url == ConstantsService.GetConstant("BASIC_AUTH_RETURN_URL")
					 || (!string.IsNullOrEmpty(ConstantsService.GetConstant("BASIC_AUTH_RETURN_URL2")) && e.Url.StartsWith(ConstantsService.GetConstant("BASIC_AUTH_RETURN_URL2"), StringComparison.CurrentCultureIgnoreCase)))
					{

						_step4 = true;
					}
				}
				else
				{
					await DisplayAlert("Error", "Unable to find Network, Network is required ", "RETRY");
					App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("reachability.example", 80, 2000);
					// Losing the network resets progress as if the sign-in page had just loaded.
					_step1 = true;
					_step2 = _step3 = _step4 = false;
				}
			};

			_webview.Navigated += async (sender, e) =>
			{
				loadingpanel.IsVisible = false;

				DependencyService.Get<IFileService>().ConsoleWrite($"_webview.Navigated e.Urld: {e.Url}");

				// On iOS the step and cookie checks are both bypassed, so any finished navigation
				// under the portal prefix completes sign-in.
				if (Device.RuntimePlatform == Device.iOS)
				{
					_step4 = true;
				}
				if (_step1 && e.Url.StartsWith("https://portal.example/", StringComparison.CurrentCultureIgnoreCase) && _step4)
				{
					var hascookies = false;
					if (Device.RuntimePlatform == Device.iOS)
					{
						hascookies = true;
					}
					else
					{
						// On other platforms, sign-in counts only when the cookie store holds an
						// unexpired .AspNet.ApplicationCookie for the page URL.
						var currentCookies = DependencyService.Get<IFileService>().GetCookies(e.Url);
						if (currentCookies != null)
						{
							foreach (System.Net.Cookie cook in currentCookies)
							{
								if (cook.Name == ".AspNet.ApplicationCookie" && !cook.Expired)
								{
									hascookies = true;
									break;
								}
							}
						}
					}
					// A page under BASIC_AUTH_RETURN_URL2 is accepted even without that cookie.
					if (hascookies == true || (!string.IsNullOrEmpty(ConstantsService.GetConstant("BASIC_AUTH_RETURN_URL2")) && e.Url.StartsWith(ConstantsService.GetConstant("BASIC_AUTH_RETURN_URL2"), StringComparison.CurrentCultureIgnoreCase)))
					{
						loadingpanel.IsVisible = false;
						Settings.TokenExpiryDate = DateTime.SpecifyKind(DateTime.Now.AddMinutes(Convert.ToInt32(ConstantsService.GetConstant("TOKEN_EXPIRY_PERIOD_IN_MINUTES"))), DateTimeKind.Utc);
						await continueAsync();
					}

				}

			};

			var relativeout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, };

			// The refresh button runs handleCancel, which restarts the flow rather than reloading
			// the current page.
			var reloadbutton = new FAB { Source = "refresh.png", Enable = true, WidthRequest = 40, HeightRequest = 40, ClassId = "reloadbutton", Command = new DelegateCommand(new Action(handleCancel)) };

			relativeout.Children.Add(_webview,
			Constraint.RelativeToParent((RelativeLayout parent) =>
			{
				return relativeout.X;
			}),
			Constraint.RelativeToParent((RelativeLayout parent) =>
			{
				return relativeout.Y;
			}),
				Constraint.RelativeToParent((RelativeLayout p) =>
				{
					return relativeout.Width;
				}),
				Constraint.RelativeToParent((RelativeLayout p) =>
				{
					return relativeout.Height;
				}));


			// Built once and kept in a field, because both WebView handlers show and hide it.
			if (loadingpanel == null)
			{
				var color = Color.FromHex(ConstantsService.GetConstant("KEY_PROGRESSBAR_COLOR"));
				var progress = new ActivityIndicator
				{
					IsVisible = true,
					IsRunning = true,
					Color = color,
					Scale = 1.5
				};
				loadingpanel = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Gray };

				loadingpanel.Children.Add(progress,
					Constraint.RelativeToParent((RelativeLayout parent) =>
					{
						// Centres the 50 by 50 spinner: on a 400 by 600 layout it sits at 175,
						// 275.
						return relativeout.Width * .5 - 25;
					}),
					Constraint.RelativeToParent((RelativeLayout parent) =>
					{
						return relativeout.Height * .5 - 25;
					}),
						Constraint.Constant(50),
						Constraint.Constant(50)
				);

				relativeout.Children.Add(loadingpanel,
					Constraint.RelativeToParent((RelativeLayout parent) =>
					{
						return relativeout.X;
					}),
					Constraint.RelativeToParent((RelativeLayout parent) =>
					{
						return relativeout.Y;
					}),
						Constraint.RelativeToParent((RelativeLayout p) =>
						{
							return relativeout.Width;
						}),
						Constraint.RelativeToParent((RelativeLayout p) =>
						{
							return relativeout.Height;
						}));
			}
			loadingpanel.IsVisible = false;

			relativeout.Children.Add(reloadbutton,
			Constraint.RelativeToParent((RelativeLayout parent) =>
			{
				return 20;
			}),
			Constraint.RelativeToParent((RelativeLayout parent) =>
			{
				// Pins the 40-point button 20 from the left and 20 above the bottom edge, since 60
				// minus 40 leaves 20.
				return relativeout.Height - 60;
			}),
				Constraint.RelativeToParent((RelativeLayout p) =>
				{
					return 40;
				}),
			Constraint.RelativeToParent((RelativeLayout p) =>
				{
					return 40;
				}));

			Content = relativeout;
		}

		/// <summary>
		/// Puts the step flags back to their starting state and loads BASIC_AUTH_SIGNIN_URL.
		/// </summary>
		private void handleCancel()
		{
			_step1 = true;
			_step2 = false;
			_step3 = false;
			_step4 = false;
			loadingpanel.IsVisible = false;
			_webview.Source = ConstantsService.GetConstant("BASIC_AUTH_SIGNIN_URL");
		}
	}
}
