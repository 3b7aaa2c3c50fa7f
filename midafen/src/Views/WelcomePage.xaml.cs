/*
 * Builds an onboarding carousel entirely in code, starting with only a welcome page. The Explore
 * button swaps that page for five feature pages, each showing HTML from embedded resources in a
 * WebView above a dot indicator. The last page's Get Started button either continues at once
 * through App.ContinueAfterWelcome or, when the automatic download has not finished and the
 * backend answers, appends a progress page bound to Progress and ProgressString and trims away the
 * earlier pages. ViewModel is the BindingContext cast to WelcomeScreenViewModel, so it is null
 * under any other context.
 */
namespace midafen.Views
{
    using System;
    using System.Threading.Tasks;
    using midafen.ViewModels;
    using Plugin.Connectivity;
    using Xamarin.Forms;

    public partial class WelcomePage : CarouselPage
    {
        public WelcomeScreenViewModel ViewModel
        {
            get
            {
                return this.BindingContext as WelcomeScreenViewModel;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public WelcomePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.BackgroundColor = Color.White;
            this.Padding = new Thickness(0, 0, 0, 0);

            // One base URL is shared by every WebView, so relative references inside each HTML
            // body resolve against the location that IFileService reports.
            string baseUrl = DependencyService.Get<IFileService>().GetBaseUrl();

            //custom page string resources
            string welcomePageHtmlBody = HtmlHelper.GetHtmlFromResource("midafen.content.welcomePages.0-welcome.html");
            // The numeric prefixes follow carousel order: 0 is the welcome page, and 1 to 5 are
            // the pages that Explore adds.
            string easyAccessPageHtmlBody = HtmlHelper.GetHtmlFromResource("midafen.content.welcomePages.1-easyAccess.html");
            string simpleSearchPageHtmlBody = HtmlHelper.GetHtmlFromResource("midafen.content.welcomePages.2-simpleSearch.html");
            string stayInformedPageHtmlBody = HtmlHelper.GetHtmlFromResource("midafen.content.welcomePages.3-stayInformed.html");
            string usefulUtilitiesPageHtmlBody = HtmlHelper.GetHtmlFromResource("midafen.content.welcomePages.4-usefulUtilities.html");
            string letsGetStartedPageHtmlBody = HtmlHelper.GetHtmlFromResource("midafen.content.welcomePages.5-letsGetStarted.html");


            // Each feature page is a padded StackLayout holding a filling WebView and an
            // indicator; CarouselPageIndicator(n, 5) darkens dot n of five, which matches the
            // page's position once the welcome page has been removed.
            var easyAccessPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    Children =
                {
                    new WebView
                    {
                        Source = new HtmlWebViewSource { BaseUrl = baseUrl, Html = easyAccessPageHtmlBody},
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    CarouselPageIndicator(1, 5)
                    },
                }
            };

            var simpleSearchPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    Children =
                {
                    new WebView
                    {
                        Source = new HtmlWebViewSource { BaseUrl = baseUrl, Html = simpleSearchPageHtmlBody},
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    CarouselPageIndicator(2, 5)
                    },
                }
            };

            var stayInformedPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    Children =
                {
                    new WebView
                    {
                        Source = new HtmlWebViewSource { BaseUrl = baseUrl, Html = stayInformedPageHtmlBody},
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    CarouselPageIndicator(3, 5)
                    },
                }
            };

            var usefulUtilitiesPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    Children =
                {
                    new WebView
                    {
                        Source = new HtmlWebViewSource { BaseUrl = baseUrl, Html = usefulUtilitiesPageHtmlBody},
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    CarouselPageIndicator(4, 5)
                    },
                }
            };


            // Three star rows in a 1:2:1 ratio split the height into quarters: the progress bar
            // and label fill the middle half (row 1), and the caption takes the bottom quarter
            // (row 2).
            Grid waitingWheelGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            waitingWheelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            waitingWheelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            waitingWheelGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            waitingWheelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            ProgressBar fileProgressBar = new ProgressBar
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 200,
                HeightRequest = 200,
            };

            // Bindings use only property names, so they resolve against the BindingContext the
            // page inherits once it is added to the carousel; ProgressBar expects a fraction from
            // 0 to 1, so a bound 0.25 draws a quarter bar.
            fileProgressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");

            Label progressLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };

            progressLabel.SetBinding(Label.TextProperty, "ProgressString");

            // Bar and label are both placed in column 0, row 1, so the text overlays the bar.
            waitingWheelGrid.Children.Add(fileProgressBar, 0, 1);
            waitingWheelGrid.Children.Add(progressLabel, 0, 1);
            waitingWheelGrid.Children.Add(new Label
            {
                Text = "Getting things ready...",
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black
            }, 0, 2);

            // Built up front but added only from Get Started, so it is not a swipeable page until
            // then.
            var waitingToFinishPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                {
                    waitingWheelGrid
                    },
                }
            };

            var letsGetStartedPage = new ContentPage
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    Children =
                {
                    new WebView
                    {
                        Source = new HtmlWebViewSource { BaseUrl = baseUrl, Html = letsGetStartedPageHtmlBody},
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    new Button
                    {
                        BackgroundColor = Color.White,
                        TextColor = Color.FromHex ("#549B99"),
                        BorderColor = Color.FromHex ("#549B99"),
                        BorderWidth = 2.1,
                        Text = "Get Started",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        FontFamily = "Segoe UI",
                        CornerRadius = 5,
                        Command = new Command(async () => { 

                            // When the automatic download has already finished, there is nothing
                            // to wait for, and the user moves on at once.
                            if (App.FinishedAutoDownload == true)
                            {                                
                                // GetStarted is posted to the main thread rather than awaited, so
                                // the command returns before App.ContinueAfterWelcome runs.
                                Device.BeginInvokeOnMainThread(async () => { await GetStarted(); });                                

                            }
                            else
                            {
                                // Probes the backend on port 80 with a 2000 ms timeout and stores
                                // the answer in App.IsConnected for the rest of the app.
                                App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("app-backend.example", 80, 2000);
                                                                
                                if (App.IsConnected)
                                {
                                    Device.BeginInvokeOnMainThread(() => {
                                        // Appending the progress page, making it current and
                                        // setting AllowContinue all happen together in one
                                        // main-thread callback.
                                        this.Children.Add(waitingToFinishPage);
                                        this.CurrentPage = waitingToFinishPage;
                                        ViewModel.AllowContinue = true; });


                                    // After a 500 ms delay, pages are removed from the front until
                                    // the progress page is first, and the count check stops the
                                    // loop when only one child is left. For example, five feature
                                    // pages plus the progress page make six children; five are
                                    // removed, leaving the progress page alone.
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {                                       
                                        while (this.Children.Count > 1 && this.Children[0] != waitingToFinishPage)
                                        {
                                            this.Children.RemoveAt(0);
                                        }
                                        // Returning false makes the timer fire only once.
                                        return false;
                                    });
                                }
                                else
                                {
                                    // Without a reachable backend, the user continues straight on
                                    // instead of being shown the progress page.
                                    Device.BeginInvokeOnMainThread(async () => { await GetStarted(); });
                                }
                            }                            
                        }),
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Start,
                        Padding = new Thickness(40, 10, 40, 10),
                        Margin = new Thickness(0, 0, 0, 100),
                    },
                    CarouselPageIndicator(5, 5)
                    },
                }
            };

            var welcomePage = new ContentPage
            {
                Content = new StackLayout
                {
                    Children =
                {
                    new WebView
                    {
                        Source = new HtmlWebViewSource { BaseUrl = baseUrl, Html = welcomePageHtmlBody},
                        VerticalOptions = LayoutOptions.FillAndExpand
                    },
                    new Button
                    {
                        BackgroundColor = Color.White,
                        TextColor = Color.FromHex ("#549B99"),
                        BorderColor = Color.FromHex ("#549B99"),
                        BorderWidth = 2.1,
                        Text = "Explore",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        FontFamily = "Segoe UI",
                        CornerRadius = 5,
                        Command = new Command(
                            () => {

                                // Runs once after 100 ms. The first feature page is appended; if
                                // that makes two children, the welcome page is removed, so
                                // easyAccessPage becomes the first page. The other four are then
                                // appended in indicator order 2 to 5.
                                Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                                {
                                    Children.Add(easyAccessPage);

                                    if (Children.Count == 2)
                                    {
                                        //remove the welcome page
                                        Children.RemoveAt(0);
                                    }
                                    Children.Add(simpleSearchPage);
                                    Children.Add(stayInformedPage);
                                    Children.Add(usefulUtilitiesPage);
                                    Children.Add(letsGetStartedPage);


                                    return false;
                                });
                            }
                        ),
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Start,
                        Padding = new Thickness(40, 10, 40, 10),
                        Margin = new Thickness(0, 0, 0, 80),
                    }
                    },
                }
            };


            // Only the welcome page exists at start, so the user cannot swipe ahead before
            // pressing Explore.
            Children.Add(welcomePage);
        }

        /// <summary>
        /// Builds a row of pageCount dots with the dot at the 1-based pageNumber dark and the rest
        /// light; for example, (3, 5) gives light, light, dark, light, light. If pageNumber exceeds
        /// pageCount, the row comes back empty. On Android, 20 units of bottom padding are added on
        /// top of the 20-unit bottom margin.
        /// </summary>
        internal StackLayout CarouselPageIndicator(int pageNumber, int pageCount)
        {
            var carouselPageStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 0, 20),
            };

            if (Device.RuntimePlatform == "Android")
            {
                carouselPageStackLayout.Padding = new Thickness(0, 0, 0, 20);
            }

            if (pageCount >= pageNumber)
            {
                for (int i = 1; i < pageCount + 1; i++)
                {
                    if (i == pageNumber)
                    {
                        carouselPageStackLayout.Children.Add(new Image { Source = "dark.png" });
                    }
                    else
                    {
                        carouselPageStackLayout.Children.Add(new Image { Source = "light.png" });
                    }
                }
            }

            return carouselPageStackLayout;
        }

        /// <summary>
        /// Both Get Started branches go through this wrapper to reach App.ContinueAfterWelcome.
        /// </summary>
        private async Task GetStarted()
        {
            await App.ContinueAfterWelcome();
        }
    }
}
