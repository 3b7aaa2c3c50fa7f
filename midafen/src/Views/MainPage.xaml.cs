/*
 * Runs the app's main screen: a side menu laid out under a sliding content area, plus an overlay
 * and modal and popup hosts, all built in code inside the XAML's MainView. The constructor builds
 * the views, wires the menu list handlers and subscribes to event-aggregator events. OnAppearing
 * builds the root toolkit navigation page on the first showing, or after the content was cleared,
 * and OnDisappearing unsubscribes again. Menu selections and published events decide what goes
 * into PageContainer: a toolkit page, a node page, or a pin shown in the modal host. Notes,
 * feedback, notification alerts and the disclaimer are drawn as popups in the shared App
 * containers, and the menu opens by sliding PageContainer and Overlay to the left.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using midafen.Controls;
using midafen.Data;
using midafen.Events;
using midafen.Helpers;
using midafen.Models;
using midafen.ViewModels;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace midafen.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Input fields of the feedback popup. They are kept as fields so the send button's handler
        /// can read them when it is clicked, and each showing of the feedback popup replaces them.
        /// </summary>
        private Entry _feedbacknameentry;
        private Entry _feedbackemailentry;
        private PlaceholderEditor _feedbackcommententry;
        /// <summary>
        /// Built in AddUI rather than in XAML. RightMenuContainer and RightMenuContainerInner are
        /// only created there when they are still null.
        /// </summary>
        public RelativeLayout RightMenuContainer;
        public StackLayout RightMenuContainerInner;
        public BoxView dummystatusbar;
        public StackLayout toolbarcontainer;
        public ImageButton closemenuButton;
        public MenuListView listview;
        public FAB AddButton;
        /// <summary>
        /// Holds the current navigation page. A null Content tells OnAppearing to rebuild, and the
        /// destroy, pop-to-root and download-list paths set it to null.
        /// </summary>
        public PageViewContainer PageContainer;
        /// <summary>
        /// Dims and covers the content while the menu is open. A tap on it toggles the menu.
        /// </summary>
        public BoxView Overlay;
        /// <summary>
        /// Both hosts start hidden and are handed to App, and PopupLayout instances show content in
        /// them through App.ModalContainer and App.PopupContainer.
        /// </summary>
        public RelativeLayout ModalContainer;
        public RelativeLayout PopupContainer;
        private ToolkitNavigationPage _nav;
        private double _width;
        private double _height;
        /// <summary>
        /// The latest PopupLayout over each host. ClosePopup and CloseModal dismiss through these
        /// references, so each new popup or modal replaces the one stored before it.
        /// </summary>
        private PopupLayout _popupLayout;
        private PopupLayout _modalLayout;
        /// <summary>
        /// Set by menu selection and showtoolkitview. handleGoHomeEvent reads it to choose between
        /// popping to root and building a new toolkit page.
        /// </summary>
        private bool _isintoolkit;
        /// <summary>
        /// True while a url pin opened by handleDisplayNodeModalEvent is shown. It blocks that
        /// handler from opening another until CloseModal or the close-modal event clears it.
        /// </summary>
        private bool _modalvisible;
        private double _itemwidth;
        /// <summary>
        /// True from the constructor until the first SetupUI and menu load finish in OnAppearing.
        /// </summary>
        private bool isFirstLoad;


        /// <summary>
        /// The constructor reads ViewModel.EventAggregator right after InitializeComponent, so
        /// BindingContext must already be a MainPageViewModel by then, otherwise this returns null
        /// and that read throws.
        /// </summary>
        public MainPageViewModel ViewModel
        {
            get
            {
                return BindingContext as MainPageViewModel;
            }
        }

        /// <summary>
        /// Copy of the view model's aggregator, used for nearly all subscriptions. The notification
        /// alert event goes through App.eventAggregator instead.
        /// </summary>
        private IEventAggregator eventAggregator
        {
            get; set;
        }

        /// <summary>
        /// Passed to each new ToolkitViewModel when it is positive. showtoolkitview stores 191 the
        /// first time it finds the value at zero.
        /// </summary>
        public double ItemWidth
        {
            get
            {
                return _itemwidth;
            }
            set
            {
                _itemwidth = value;
            }
        }

        public bool displayalert
        {
            get; set;
        }

        public MainPage()
        {
            InitializeComponent();
            // AddUI creates listview, PageContainer and the two hosts, so it must run before
            // setupEvent and before the App assignments below read them.
            AddUI();
            setupEvent();
            isFirstLoad = true;
            NavigationPage.SetHasNavigationBar(this, false);
            App.ModalContainer = ModalContainer;
            App.PopupContainer = PopupContainer;
            // Assigned before subscribeEvent, which uses it for its subscriptions.
            eventAggregator = ViewModel.EventAggregator;
            subscribeEvent();
            // Other code reaches this page through App.mainPage, for example to call ClosePopup or
            // handleDisplayDisclaimer.
            App.mainPage = this;
        }

        /// <summary>
        /// The first showing, or a showing after PageContainer.Content was set to null, rebuilds
        /// the toolkit page and reloads the menu. Every later showing subscribes again, because
        /// OnDisappearing removed the subscriptions.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            App.mainPage = this;
            // The pop-up hosts are the shown main page's: a main page made later (the disclaimer's)
            // has taken them over.
            App.ModalContainer = ModalContainer;
            App.PopupContainer = PopupContainer;
            // handleDisplayNotificationAlert drops alerts while this is false, so it is set before
            // the menu load below.
            App.MainPageIsVisible = true;
            App.DownloadPageIsVisible = false;
            if (isFirstLoad || PageContainer.Content == null)
            {
                ViewModel.ScreenHeight = App.ScreenHeight;
                // SetupUI sets App.ToolkitId. It is awaited before resetBranchId, which compares
                // against that id.
                // The constructor subscribed for the first showing; a rebuild after leaving subscribes again.
                if (!isFirstLoad)
                {
                    subscribeEvent();
                }
                await SetupUI();
                // Runs only after SetupUI has put the toolkit page into PageContainer and set
                // App.ToolkitId.
                await ViewModel.LoadMenuDataAsync();
                isFirstLoad = false;
            }
            else
            {
                subscribeEvent();
            }
            // Shows an alert saved under "alerttoshow" once the subscriptions are back in place.
            checkforalerts();
            ViewModel.FileService.ConsoleWrite("MainPage - OnAppearing after SetupUI");
            resetBranchId();
        }

        /// <summary>
        /// Reads the stored BRANCHTOOLKITID and overwrites it with "-1" only when it parses to a
        /// positive id equal to the current App.ToolkitId. For example, stored "12" with
        /// App.ToolkitId 12 becomes "-1". Stored "12" with App.ToolkitId 7 is kept. Stored "abc"
        /// leaves 0 from TryParse, and stored "-1" parses to -1; neither passes the positive test,
        /// so nothing changes.
        /// </summary>
        private void resetBranchId()
        {
            int itemporarybranchtoolkitid = 0;
            string branchtoolkitid = ConstantsService.GetConstant("BRANCHTOOLKITID");
            if (!String.IsNullOrEmpty(branchtoolkitid))
            {
                try
                {
                    Int32.TryParse(branchtoolkitid, out itemporarybranchtoolkitid);
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IFileService>().ConsoleWrite($"resetBranchId catch - itempbranchtoolkitid: {itemporarybranchtoolkitid}, error:{ex.Message}");
                }
            }
            if (itemporarybranchtoolkitid > 0 && itemporarybranchtoolkitid == App.ToolkitId)
            {
                ConstantsService.SetConstant("BRANCHTOOLKITID", "-1");
            }
        }

        /// <summary>
        /// The setting holds a NotificationItem as JSON. An item whose title is empty is neither
        /// shown nor removed here, and OnDisappearing clears the setting in any case.
        /// </summary>
        private void checkforalerts()
        {
            string s = Settings.GetString("alerttoshow");
            if (!string.IsNullOrEmpty(s))
            {
                var item = JsonConvert.DeserializeObject<NotificationItem>(s);
                if (!string.IsNullOrEmpty(item.title))
                {
                    // Cleared before showing, so a later OnAppearing does not show the same alert
                    // a second time.
                    Settings.SetString("alerttoshow", "");
                    handleDisplayNotificationAlert(item);
                }
            }
        }

        protected override void OnDisappearing()
        {
            // Marked invisible first, so any alert published from here on is ignored by
            // handleDisplayNotificationAlert rather than drawn on a page that is leaving.
            App.MainPageIsVisible = false;
            unsubscribeEvent();
            // Throws away a pending alert, so it is not replayed by checkforalerts when the page
            // comes back.
            Settings.SetString("alerttoshow", "");
            base.OnDisappearing();
        }

        /// <summary>
        /// Unsubscribe finds a handler again only as the same delegate: method groups, or the
        /// lambdas kept in the fields below.
        /// </summary>
        Action<MenuListItem> _menuItemSelectedHandler;
        Action<NodePageViewModel> _displayNoteHandler;
        /// <summary>
        /// Called from the constructor and then on each later OnAppearing. Each Subscribe call adds
        /// a subscription, so these calls have to alternate with unsubscribeEvent or handlers would
        /// run once per extra subscription.
        /// </summary>
        public void subscribeEvent()
        {
            ViewModel.FileService.ConsoleWrite("MainPage.cs : subscribeEvent()");
            // The ??= builds the lambda once per page. Every later subscribe and unsubscribe then
            // uses that same delegate instance.
            eventAggregator.GetEvent<MenuItemSelectedEvent>().Subscribe(_menuItemSelectedHandler ??= async obj => await handleMenuItemSelectedEvent(obj));
            eventAggregator.GetEvent<ToggleMenuEvent>().Subscribe(dotoggle);
            eventAggregator.GetEvent<BackClickedEvent>().Subscribe(handleBackClickedEvent);
            eventAggregator.GetEvent<RotatedEvent>().Subscribe(handleRotatedEvent);
            eventAggregator.GetEvent<PopToRootEvent>().Subscribe(handlePopToRootEvent);
            eventAggregator.GetEvent<DisplayNodeModalEvent>().Subscribe(onDisplayNodeModalEvent);

            eventAggregator.GetEvent<DestroyEvent>().Subscribe(handleDestroyEvent);
            eventAggregator.GetEvent<GoHomeEvent>().Subscribe(handleGoHomeEvent);
            // The alert subscription goes through App.eventAggregator, not the view model's
            // aggregator used above.
            if (Device.RuntimePlatform == "Android")
            {
                App.eventAggregator.GetEvent<DisplayNotificationAlertEvent>().Subscribe(handleDisplayNotificationAlert);
            }
            else
            {
                App.eventAggregator.GetEvent<DisplayNotificationAlertEvent>().Subscribe(handleDisplayNotificationAlert);
            }
            eventAggregator.GetEvent<DisplayNoteEvent>().Subscribe(_displayNoteHandler ??= async obj => await handleDisplayNoteEvent(obj));
            eventAggregator.GetEvent<DisplayFeedbackEvent>().Subscribe(handleDisplayFeedbackEvent);
            eventAggregator.GetEvent<ClosePopupEvent>().Subscribe(handleClosePopupEvent);
            eventAggregator.GetEvent<CloseModalEvent>().Subscribe(handleCloseModalEvent);

        }

        /// <summary>
        /// Must mirror subscribeEvent, with the same delegates.
        /// </summary>
        private void unsubscribeEvent()
        {
            ViewModel.FileService.ConsoleWrite("MainPage.cs : unsubscribeEvent()");
            eventAggregator.GetEvent<MenuItemSelectedEvent>().Unsubscribe(_menuItemSelectedHandler);
            eventAggregator.GetEvent<ToggleMenuEvent>().Unsubscribe(dotoggle);
            eventAggregator.GetEvent<BackClickedEvent>().Unsubscribe(handleBackClickedEvent);
            eventAggregator.GetEvent<RotatedEvent>().Unsubscribe(handleRotatedEvent);
            eventAggregator.GetEvent<PopToRootEvent>().Unsubscribe(handlePopToRootEvent);
            eventAggregator.GetEvent<DisplayNodeModalEvent>().Unsubscribe(onDisplayNodeModalEvent);
            if (Device.RuntimePlatform == "Android")
            {
                App.eventAggregator.GetEvent<DisplayNotificationAlertEvent>().Unsubscribe(handleDisplayNotificationAlert);
            }
            else
            {
                eventAggregator.GetEvent<DisplayNotificationAlertEvent>().Unsubscribe(handleDisplayNotificationAlert);
            }
            eventAggregator.GetEvent<DestroyEvent>().Unsubscribe(handleDestroyEvent);
            eventAggregator.GetEvent<GoHomeEvent>().Unsubscribe(handleGoHomeEvent);
            eventAggregator.GetEvent<DisplayNoteEvent>().Unsubscribe(_displayNoteHandler);
            eventAggregator.GetEvent<DisplayFeedbackEvent>().Unsubscribe(handleDisplayFeedbackEvent);
            eventAggregator.GetEvent<ClosePopupEvent>().Unsubscribe(handleClosePopupEvent);
            eventAggregator.GetEvent<CloseModalEvent>().Unsubscribe(handleCloseModalEvent);
        }

        /// <summary>
        /// Runs on every layout pass. On Android, when the menu is open and the content is not at
        /// the open offset -(Width - slidewidth), the content and overlay are animated back to it;
        /// the two comparisons together mean "not equal". For example, with slidewidth 60, a page
        /// that widens from 400 to 700 moves its open target from -340 to -640.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            this.dummystatusbar.BackgroundColor = Color.FromHex(Constants.DARKGRAY);
            this.toolbarcontainer.BackgroundColor = Color.FromHex(Constants.DARKGRAY);
            if (Device.RuntimePlatform == "Android")
            {
                // Android only: the toolbar height bound by toolbarcontainer comes from App here.
                ViewModel.ToolbarHeight = App.ToolbarHeight;
                if (PageContainer.TranslationX < 0)
                {
                    this.ViewModel.FileService.ConsoleWrite($"PageContainer.TranslationX :{PageContainer.TranslationX.ToString()}");
                    if (PageContainer.TranslationX < -(PageContainer.Width - Common.slidewidth) || PageContainer.TranslationX > -(PageContainer.Width - Common.slidewidth))
                    {
                        Animation slideAnimation = new Animation();
                        var transitionAnimation = new Animation((d) => { PageContainer.TranslationX = d; }, PageContainer.TranslationX, (-(PageContainer.Width - Common.slidewidth)), Easing.Linear);
                        // The overlay's animation starts from PageContainer's current offset, not
                        // from its own, so both views end up in the same place.
                        var transitionAnimation2 = new Animation((d) => { Overlay.TranslationX = d; }, PageContainer.TranslationX, (-(PageContainer.Width - Common.slidewidth)), Easing.Linear);
                        slideAnimation.Add(0, 0.5, transitionAnimation);
                        slideAnimation.Add(0, 0.5, transitionAnimation2);
                        // The children were added over 0 to 0.5 of the timeline, so with a 500 ms
                        // length both moves finish after 250 ms, with 16 ms frames. The overlay
                        // becomes visible only when the animation finishes.
                        slideAnimation.Commit(this, "OpenAnimation2", 16, 500, finished: (v, c) =>
                        {
                            Overlay.IsVisible = true;
                        });
                    }

                }
            }
        }

        /// <summary>
        /// Leaves the main page for the page below it on App.Navigation. The alert, subscriptions
        /// and content are cleared first, and the null Content makes the next OnAppearing rebuild
        /// the toolkit page. The toolkit stack is popped to root, then the main page is popped,
        /// both without animation.
        /// </summary>
        private async Task ShowToolkitDownloadListView()
        {
            Settings.SetString("alerttoshow", "");
            unsubscribeEvent();
            PageContainer.Content = null;
            App.MainPageIsVisible = false;
            await App.ToolkitNavigation.PopToRootAsync(false);
            await App.Navigation.PopAsync(false);
        }


        /// <summary>
        /// Builds the menu and the layers above it in MainView. RightMenuContainer is added first
        /// and PageContainer after it, so the content covers the menu until it slides left.
        /// Overlay, ModalContainer and PopupContainer are added last so they draw above the
        /// content.
        /// </summary>
        private void AddUI()
        {
            if (RightMenuContainer == null)
                RightMenuContainer = new RelativeLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };


            if (RightMenuContainerInner == null)
                RightMenuContainerInner = new StackLayout() { BackgroundColor = Color.Black, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Padding = 0, Margin = 0 };
            dummystatusbar = new BoxView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                BindingContext = this.ViewModel
            };
            // Status bar spacer and toolbar heights follow the view model's StatusbarHeight and
            // ToolbarHeight through bindings on their own BindingContext.
            dummystatusbar.SetBinding(HeightRequestProperty, "StatusbarHeight");

            toolbarcontainer = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                BindingContext = this.ViewModel
            };
            toolbarcontainer.SetBinding(HeightRequestProperty, "ToolbarHeight");

            closemenuButton = new ImageButton()
            {
                BindingContext = this.ViewModel,
                AutomationId = "menu.closeIcon",
                Source = "close.png",
                Foreground = Color.White,
                WidthRequest = 35,
                HeightRequest = 35,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // The close icon runs the view model's MenuToggleCommand.
            closemenuButton.SetBinding(ImageButton.CommandProperty, "MenuToggleCommand");
            toolbarcontainer.Children.Add(closemenuButton);



            RightMenuContainerInner.Children.Add(dummystatusbar);
            RightMenuContainerInner.Children.Add(toolbarcontainer);

            listview = new MenuListView
            {
                BindingContext = this.ViewModel,
                BackgroundColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            listview.SetBinding(MenuListView.ItemsSourceProperty, "MenuItems");
            RightMenuContainerInner.Children.Add(listview);
            // These constraints read the container's own Bounds, which are offsets in its parent,
            // not zero. With MainView 400 wide, the container sits at x 25 and is 375 wide, so the
            // inner stack sits 25 into it and is 350 wide.
            RightMenuContainer.Children.Add(RightMenuContainerInner, Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.X;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Y;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Width - 25;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Height;
            }));

            // Floating button that opens the toolkit download list. Its can-execute function
            // always returns true.
            AddButton = new FAB
            {
                AutomationId = "menu.PlusIcon",
                Source = "download_toolkits.png",
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Enable = true,
                Command = new DelegateCommand(async () => await ShowToolkitDownloadListView(), () =>
                {
                    return true;
                })
            };

            // Fixed at 40 by 40, placed 60 in from the right and bottom edges. In a container 375
            // wide it spans x 315 to 355, which leaves 20 to the right edge.
            RightMenuContainer.Children.Add(AddButton, Constraint.RelativeToParent((parent =>
            {
                return parent.Bounds.Width - 60;
            })),
                                        Constraint.RelativeToParent((parent) =>
                                        {
                                            return parent.Bounds.Height - 60;
                                        }),
                                        Constraint.RelativeToParent((parent) =>
                                        {
                                            return 40;
                                        }),
                                        Constraint.RelativeToParent((parent) =>
                                        {
                                            return 40;
                                        })
                                        );

            // The menu starts 25 in from the left edge. On Android this layer, PageContainer,
            // ModalContainer and PopupContainer are all 25 shorter than MainView.
            MainView.Children.Add(RightMenuContainer, Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.X + 25;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Y;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Width - 25;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Height - (Device.RuntimePlatform == "Android" ? 25 : 0);
            }));
            PageContainer = new PageViewContainer
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Full width over the menu. Sliding it left by (Width - slidewidth) exposes the menu
            // and leaves a strip of slidewidth of the content visible.
            MainView.Children.Add(PageContainer, Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.X;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Y;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Width;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Height - (Device.RuntimePlatform == "Android" ? 25 : 0);
            }));

            // Black at half opacity and hidden until an open animation finishes. It spans
            // MainView's full height on every platform.
            Overlay = new BoxView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,

            };
            TapGestureRecognizer OverlayTapGestureRecognizer = new TapGestureRecognizer();
            OverlayTapGestureRecognizer.Tapped += (s, e) =>
            {
                dotoggle();
            };
            Overlay.GestureRecognizers.Add(OverlayTapGestureRecognizer);
            Overlay.IsVisible = false;
            Overlay.BackgroundColor = Color.Black;
            Overlay.Opacity = 0.5;
            MainView.Children.Add(Overlay, Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.X;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Y;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Width;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Height;
            }));

            // Hidden until a PopupLayout uses them. They are added last so modals and popups draw
            // above the content and the overlay.
            ModalContainer = new RelativeLayout { IsVisible = false };
            MainView.Children.Add(ModalContainer, Constraint.RelativeToParent((parent) =>
            {
                return 0;
            }), Constraint.RelativeToParent((parent) =>
            {
                return 0;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Width;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Height - (Device.RuntimePlatform == "Android" ? 25 : 0);
            }));

            PopupContainer = new RelativeLayout { IsVisible = false };
            MainView.Children.Add(PopupContainer, Constraint.RelativeToParent((parent) =>
            {
                return 0;
            }), Constraint.RelativeToParent((parent) =>
            {
                return 0;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Width;
            }), Constraint.RelativeToParent((parent) =>
            {
                return parent.Bounds.Height - (Device.RuntimePlatform == "Android" ? 25 : 0);
            }));
        }

        /// <summary>
        /// Builds the root toolkit page. A toolkit with no tools yet loads once and is filled when
        /// the feed updates (ToolkitViewModel.handleFeedupdated).
        /// </summary>
        public async Task SetupUI()
        {
            ViewModel.AnalyticsService.LogEvent(Device.RuntimePlatform.ToString() + " : Main Page Loaded");
            ToolkitViewModel tvm = new ToolkitViewModel(ViewModel.NavigationService, ViewModel.EventAggregator);
            // Passed to the toolkit view model only when ItemWidth is already known; otherwise the
            // view model keeps its own default.
            if (this.ItemWidth > 0)
            {
                tvm.ItemWidth = this.ItemWidth;
            }
            if (tvm.Tools.Count < 1)
            {
                tvm.IsLoading = false;
                await tvm.LoadDataAsync();
            }
            // Stored in both App and Settings. resetBranchId later compares the branch id against
            // this value.
            App.ToolkitId = tvm.Id;
            Settings.ToolkitId = App.ToolkitId;
            Toolkit t = new Toolkit()
            {
                ShowHomeButton = false,
                ShowAlertButton = true,
                ShowSearchButton = true,
                ShowHamburgerButton = true,
                BindingContext = tvm
            };
            ToolkitNavigationPage nav = new ToolkitNavigationPage(t);
            // App.ToolkitNavigation now points at this page's stack. Pushes from pins and nodes,
            // and the go-home pop, all go through it.
            App.ToolkitNavigation = nav.Navigation;
            nav.BarBackgroundColor = App.MainColor;
            PageContainer.Content = nav;
            // A pending branch tool is opened on the new toolkit page and then reset to 0, so it
            // opens only once.
            if (App.BranchToolId > 0)
            {
                await t.GoToBranchToolAsync(App.BranchToolId);
                App.BranchToolId = 0;
            }
        }

        /// <summary>
        /// Attaches handlers to the menu list that AddUI created, so AddUI must run first.
        /// </summary>
        private void setupEvent()
        {
            // The selected item is shown first, then the menu is closed on the main thread.
            // AnimateMenu(true) does nothing if the menu is already closed.
            listview.ItemSelected += async (sender, e) =>
            {
                await onMenuItemSelected(e.Value as MenuListItem);
                Device.BeginInvokeOnMainThread(() =>
                {
                    AnimateMenu(true);
                });
            };

		    // Acts only on items in the Pin section. The key is the nodeid when it is positive,
		    // otherwise the url, and nothing is deleted when both are missing. DeletePin receives
		    // both values, then the feed and the multi-button are told to refresh. A value that is
		    // not a MenuListItem throws on first access and ends up in the log.
		    listview.DeletePinEvent += async (sender, e) =>
			{
				try
				{
					if ((e.Value as MenuListItem).Section == Section.Pin.ToString())
					{
						string _pinkey = "";
						if ((e.Value as MenuListItem).nodeid > 0)
						{
							_pinkey = (e.Value as MenuListItem).nodeid.ToString();
						}
						else if (!String.IsNullOrEmpty((e.Value as MenuListItem).url))
						{
							_pinkey = (e.Value as MenuListItem).url;
						}
						if (!String.IsNullOrEmpty(_pinkey))
						{
							await DependencyService.Get<IDataRepositoryService>().DeletePin((e.Value as MenuListItem).nodeid, (e.Value as MenuListItem).url);
                            App.eventAggregator.GetEvent<FeedUpdatedEvent>().Publish();
							ViewModel.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Publish();
						}
					}
				}
				catch (Exception ex)
				{
					ViewModel.FileService.ConsoleWrite($"Error in MainPage.cs listview.DeletePinEvent  : {ex.Message}");
				}
			};
			// Uses the same key rule as the pin delete: nodeid 57 gives the key "57", and nodeid 0
			// with a url gives the url. Notes are stored under this key everywhere in this page,
			// so it must match the key built in handleDisplayNoteEvent.
			listview.DeleteNoteEvent += async (sender, e) =>
			{
				try
				{
					if ((e.Value as MenuListItem).Section == Section.Pin.ToString())
					{
						string _notekey = "";
						if ((e.Value as MenuListItem).nodeid > 0)
						{
							_notekey = (e.Value as MenuListItem).nodeid.ToString();
						}
						else if (!String.IsNullOrEmpty((e.Value as MenuListItem).url))
						{
							_notekey = (e.Value as MenuListItem).url;
						}
						if (!String.IsNullOrEmpty(_notekey))
						{
							await DependencyService.Get<IDataRepositoryService>().deleteNoteAsync(_notekey);
							App.eventAggregator.GetEvent<FeedUpdatedEvent>().Publish();
							ViewModel.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Publish();
						}
					}
				}
				catch (Exception ex)
				{
					ViewModel.FileService.ConsoleWrite($"Error in MainPage.cs listview.DeleteNoteEvent  : {ex.Message}");
				}
			};
		}

        /// <summary>
        /// Toolkit items record App.ToolkitId and the last selected toolkit before the page is
        /// built. Pin items open through showpinview, and all others through showtoolkitview. Any
        /// exception, including one from a null item, is logged and not rethrown.
        /// </summary>
        private async Task onMenuItemSelected(MenuListItem m)
        {
            try
            {
                if (m.Section == Section.Toolkit.ToString())
                {
                    _isintoolkit = true;
                    App.ToolkitId = m.Id;
                    ConstantsService.SetLastSelectedToolkitId(App.ToolkitId);
                    await handleMenuItemSelectedEvent(m);
                }
                else if (m.Section == Section.Pin.ToString())
                {
                    _isintoolkit = false;
                    await showpinview(m);
                }
                else
                {
                    _isintoolkit = false;
                    await showtoolkitview(m);
                }
            }
            catch (Exception ex)
            {
                ViewModel.FileService.ConsoleWrite($"Error in MainPage.cs listView.ItemSelected : {ex.Message}");
            }

        }

        /// <summary>
        /// Node pins load the note keyed by node id, plus the node html, and push onto the toolkit
        /// stack. Url pins have no html and are shown in the modal host instead. NodeId stays -1
        /// unless the pin has a node id.
        /// </summary>
        private async Task showpinview(MenuListItem obj)
        {
            NodePageViewModel nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator)
            {
                NodeId = -1
            };
            NodeView n = new NodeView() { ShowHomeButton = false, ShowAlertButton = false, ShowSearchButton = false, ShowHamburgerButton = true };

            if (obj.nodeid > 0)
            {
                Note note = await DependencyService.Get<IDataRepositoryService>().getNoteAsync(obj.nodeid.ToString());
                nodeViewModel.NoteText = note != null ? note.value : "";
                nodeViewModel.NodeId = obj.nodeid;
                nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", obj.nodeid, "Node");
                n.BindingContext = nodeViewModel;
                n.loadview();

                await App.ToolkitNavigation.PushAsync(n);
            }
            else
            {
                Note note = await DependencyService.Get<IDataRepositoryService>().getNoteAsync(obj.url);
                nodeViewModel.NoteText = note != null ? note.value : "";
                nodeViewModel.HtmlString = "";
                nodeViewModel.Url = obj.url;
                nodeViewModel.Title = obj.Name;
                n.BindingContext = nodeViewModel;
                n.loadview();
                ShowModalPin(n);
            }
        }

        /// <summary>
        /// Makes a new PopupLayout over App.ModalContainer on each call and stores it for
        /// CloseModal. If the layout reports an active popup, it is dismissed and nothing new is
        /// shown. The node view is wrapped in a container with the app's main color.
        /// </summary>
        public void ShowModalPin(NodeView n)
        {
            _modalLayout = new PopupLayout(App.ModalContainer);
            _modalLayout.BackgroundColor = Color.White;
            if (_modalLayout.IsPopupActive)
            {
                _modalLayout.DismissPopup();
                return;
            }
            PageViewContainer _pinviewcontainer = new PageViewContainer
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.MainColor
            };
            _pinviewcontainer.Content = n;
            _modalLayout.ShowPopup(_pinviewcontainer, true);
        }

        /// <summary>
        /// Dismisses the popup if one is active, and then always closes the modal too.
        /// </summary>
        public void ClosePopup()
        {
            if (_popupLayout != null && _popupLayout.IsPopupActive == true)
            {
                _popupLayout.DismissPopup();
            }
            CloseModal();
        }

        /// <summary>
        /// _modalvisible is cleared only when a modal was actually dismissed here;
        /// handleCloseModalEvent clears it in every case.
        /// </summary>
        public void CloseModal()
        {
            if (_modalLayout != null && _modalLayout.IsPopupActive == true)
            {
                _modalLayout.DismissPopup();
                _modalvisible = false;
            }
        }

        /// <summary>
        /// There are three cases. A null item or a toolkit item builds a toolkit page with its home
        /// button shown. A pin item looks the pin up by Id and pushes its page. Any other item
        /// builds a node page for obj.Id with the pin hidden. Toolkit and node pages become the
        /// root of a fresh navigation page in PageContainer, replacing the previous stack.
        /// </summary>
        private async Task showtoolkitview(MenuListItem obj)
        {
            Page _page;
            if (obj == null || obj.Section == Section.Toolkit.ToString())
            {
                _isintoolkit = true;

                ToolkitViewModel tvm = new ToolkitViewModel(ViewModel.NavigationService, ViewModel.EventAggregator);
                if (ItemWidth > 0)
                {
                    tvm.ItemWidth = ItemWidth;
                }
                else
                {
                    // The first call with ItemWidth at zero stores 191, so SetupUI passes that
                    // width on from then on.
                    ItemWidth = 191;
                    tvm.ItemWidth = ItemWidth;
                }
                await tvm.LoadDataAsync();
                App.ToolkitId = tvm.Id;
                ConstantsService.SetLastSelectedToolkitId(App.ToolkitId);
                Toolkit t = new Toolkit()
                {
                    ShowHomeButton = true,
                    ShowAlertButton = true,
                    ShowSearchButton = true,
                    ShowHamburgerButton = true,
                    BindingContext = tvm
                };
                _page = t;
            }
            else if (obj.Section == Section.Pin.ToString())
            {
                _isintoolkit = false;
                // The pin is found by the item's Id here, while showpinview works from the item's
                // nodeid and url.
                Pin pin = await DependencyService.Get<IDataRepositoryService>().GetPinById(obj.Id);
                NodePageViewModel nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator)
                {
                    NodeId = -1
                };
                NodeView n = new NodeView() { ShowHomeButton = false, ShowAlertButton = false, ShowSearchButton = false, ShowHamburgerButton = true };
                if (pin.nodeid > 0)
                {
                    nodeViewModel.NodeId = pin.nodeid;
                    Note note = await DependencyService.Get<IDataRepositoryService>().getNoteAsync(pin.nodeid.ToString());
                    nodeViewModel.NoteText = note != null ? note.value : "";
                    nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", pin.nodeid, "Node");
                    nodeViewModel.Url = pin.url;
                    n.BindingContext = nodeViewModel;
                    n.loadview();
                    _page = n;
                    // Node pins go onto the toolkit stack, url pins become a modal page on
                    // App.Navigation. Neither reaches the navigation page setup at the end of this
                    // method.
                    await App.ToolkitNavigation.PushAsync(_page, false);
                }
                else
                {
                    Note note = await DependencyService.Get<IDataRepositoryService>().getNoteAsync(pin.url);
                    nodeViewModel.NoteText = note != null ? note.value : "";
                    nodeViewModel.HtmlString = "";
                    nodeViewModel.Url = pin.url;
                    n.BindingContext = nodeViewModel;
                    n.loadview();
                    _page = n;
                    await App.Navigation.PushModalAsync(_page, false);
                }
            }
            else
            {
                _isintoolkit = false;
                NodeView n = new NodeView() { ShowHomeButton = false, ShowAlertButton = false, ShowSearchButton = false, ShowHamburgerButton = true };
                NodePageViewModel nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator);
                nodeViewModel.NodeId = obj.Id;
                await nodeViewModel.LoadDataAsync();
                nodeViewModel.HidePin = true;
                nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", obj.Id, "Node");
                n.BindingContext = nodeViewModel;
                n.loadview();
                _page = n;
            }
            // Pin pages were already pushed above, so only toolkit and node pages become the root
            // of a new navigation page.
            if (obj == null || obj.Section != Section.Pin.ToString())
            {
                _nav = new ToolkitNavigationPage(_page);
                _nav.BarBackgroundColor = Color.FromHex(App.MainColorString);
                App.ToolkitNavigation = _nav.Navigation;
                PageContainer.Content = _nav;
            }
        }

        /// <summary>
        /// If any page on the toolkit stack is a Toolkit, or _isintoolkit is already set, the stack
        /// is popped to root without waiting for it. Otherwise a toolkit page is built
        /// synchronously through showtoolkitview(null). For example, stack [Toolkit, NodeView] pops
        /// back to Toolkit, while a stack of [NodeView] from a node menu item gets a new toolkit
        /// root.
        /// </summary>
        public void handleGoHomeEvent()
        {
            if (App.ToolkitNavigation.NavigationStack != null)
            {
                foreach (Page p in App.ToolkitNavigation.NavigationStack)
                {
                    // The check compares the full type name as a string, so only the exact
                    // midafen.Views.Toolkit type matches.
                    if (p.GetType().ToString() == "midafen.Views.Toolkit")
                    {
                        _isintoolkit = true;
                        break;
                    }
                }
            }
            if (_isintoolkit)
            {
                App.ToolkitNavigation.PopToRootAsync();
            }
            else
            {
                AsyncHelpers.RunSync(() => showtoolkitview(null));
            }
        }

        /// <summary>
        /// An async void wrapper, so the Task-returning handler fits the subscription's action.
        /// subscribeEvent and unsubscribeEvent both use this same method group.
        /// </summary>
        private async void onDisplayNodeModalEvent(NodePageViewModel nodeViewModel) => await handleDisplayNodeModalEvent(nodeViewModel);

        /// <summary>
        /// Ignored while a url pin modal from here is open. The note key is the node id when it is
        /// positive, otherwise the url: NodeId 0 with a url gives the url. Node pages are pushed
        /// onto the toolkit stack without setting _modalvisible; url pages go to the modal host and
        /// set it.
        /// </summary>
        private async Task handleDisplayNodeModalEvent(NodePageViewModel nodeViewModel)
        {
            string _notekey = nodeViewModel.NodeId > 0 ? nodeViewModel.NodeId.ToString() : nodeViewModel.Url;
            DependencyService.Get<IFileService>().ConsoleWrite($"handleDisplayNodeModalEvent notekey:{_notekey}");
            if (!_modalvisible)
            {
                NodeView n = new NodeView() { ShowHomeButton = false, ShowAlertButton = false, ShowSearchButton = false, ShowHamburgerButton = true };
                Note note = await DependencyService.Get<IDataRepositoryService>().getNoteAsync(_notekey);
                nodeViewModel.NoteText = note != null ? note.value : "";
                if (nodeViewModel.NodeId > 0)
                {
                    nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", nodeViewModel.NodeId, "Node");
                    n.BindingContext = nodeViewModel;
                    n.loadview();
                    await App.ToolkitNavigation.PushAsync(n);
                }
                else
                {
                    n.BindingContext = nodeViewModel;
                    await n.loadview();
                    ShowModalPin(n);
                    _modalvisible = true;
                }
            }
        }
        private void handleClosePopupEvent()
        {
            ClosePopup();
        }
        /// <summary>
        /// Clears the flag even when CloseModal found no active modal, so
        /// handleDisplayNodeModalEvent can open a new one.
        /// </summary>
        private void handleCloseModalEvent()
        {
            CloseModal();
            _modalvisible = false;
        }
        /// <summary>
        /// Pops the top page of the navigation page in PageContainer without waiting for it. There
        /// is nothing to pop while Content is null.
        /// </summary>
        private void handleBackClickedEvent()
        {
            if (PageContainer.Content != null)
            {
                PageContainer.Content.Navigation.PopAsync();
            }
        }
        /// <summary>
        /// The null Content makes the next OnAppearing rebuild the toolkit page and reload the
        /// menu.
        /// </summary>
        private void handleDestroyEvent()
        {
            PageContainer.Content = null;
        }

        /// <summary>
        /// Also pops the main page off App.Navigation without animation, so the next showing
        /// rebuilds the toolkit page.
        /// </summary>
        private void handlePopToRootEvent()
        {
            PageContainer.Content = null;
            App.Navigation.PopAsync(false);
        }

        /// <summary>
        /// Draws a feedback form in the popup host: a dark backdrop padded 60 from the top, holding
        /// a light card with a title, name, email and comment fields, and cancel and send buttons.
        /// The node id, url and title of vm go with the feedback.
        /// </summary>
        private void handleDisplayFeedbackEvent(NodePageViewModel vm)
        {
            _popupLayout = new PopupLayout(App.PopupContainer);
            _popupLayout.BackgroundColor = Color.White;
            if (_popupLayout.IsPopupActive)
            {
                _popupLayout.DismissPopup();
            }
            else
            {
                StackLayout _feedbackcontainer = new StackLayout()
                {
                    Padding = new Thickness(8, 60, 8, 8),
                    BackgroundColor = Color.DarkGray,
                    Opacity = 0.8
                };

                StackLayout feedbackrc = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    BackgroundColor = Color.LightGray
                };

                StackLayout feedbackheaderrc = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Orientation = StackOrientation.Horizontal
                };
                WrappedTruncatedLabel feedbackTitle = new WrappedTruncatedLabel()
                {
                    Text = "Feedback",
                    FontSize = 20
                };
                feedbackheaderrc.Children.Add(feedbackTitle);


                Button _feedbackcancel = new Button()
                {
                    Text = "  CANCEL  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    BorderRadius = 0,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                _feedbackcancel.Clicked += (sender, e) =>
                {
                    _popupLayout.DismissPopup();
                };
                Button _feedbacksend = new Button()
                {
                    Text = "  SEND  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    BorderRadius = 0,
                    HorizontalOptions = LayoutOptions.End
                };
                // Reads the entry fields when clicked. If any of the three is empty, nothing is
                // sent and the popup stays open.
                _feedbacksend.Clicked += async (sender, e) =>
                {
                    string name = _feedbacknameentry.Text;
                    string email = _feedbackemailentry.Text;
                    string comment = _feedbackcommententry.Text;
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(comment))
                    {
                        await sendfeedbackAsync(name, email, comment, vm);
                        ViewModel.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Publish();
                        _popupLayout.DismissPopup();
                    }
                };
                _feedbacknameentry = new Entry()
                {
                    Placeholder = "Your name",
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };
                _feedbackemailentry = new Entry()
                {
                    Placeholder = "Your email address",
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };
                _feedbackcommententry = new PlaceholderEditor()
                {
                    Placeholder = "Feedback",
                    HeightRequest = 80,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                StackLayout feedbackfooter = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 0, 8),
                    BackgroundColor = Color.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                };

                feedbackfooter.Children.Add(_feedbackcancel);
                feedbackfooter.Children.Add(_feedbacksend);


                feedbackrc.Children.Add(feedbackheaderrc);
                feedbackrc.Children.Add(_feedbacknameentry);
                feedbackrc.Children.Add(_feedbackemailentry);
                feedbackrc.Children.Add(_feedbackcommententry);
                feedbackrc.Children.Add(feedbackfooter);


                _feedbackcontainer.Children.Add(feedbackrc);
                _popupLayout.ShowPopup(_feedbackcontainer, true);
            }
        }

        /// <summary>
        /// Fetches the stored note before building the popup, using the same node-id-or-url key as
        /// the delete handlers. The editor is bound to vm.NoteText, so what is typed goes straight
        /// into the view model that save and delete read.
        /// </summary>
        private async Task handleDisplayNoteEvent(NodePageViewModel vm)
        {
            string _notekey = vm.NodeId > 0 ? vm.NodeId.ToString() : vm.Url;
            Note note = await DependencyService.Get<IDataRepositoryService>().getNoteAsync(_notekey);
            _popupLayout = new PopupLayout(App.PopupContainer);
            _popupLayout.BackgroundColor = Color.White;
            if (_popupLayout.IsPopupActive)
            {
                _popupLayout.DismissPopup();
            }
            else
            {
                StackLayout _notecontainer = new StackLayout()
                {
                    Padding = new Thickness(8, 60, 8, 8),
                    BackgroundColor = Color.DarkGray,
                    Opacity = 0.8
                };

                StackLayout noterc = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    BackgroundColor = Color.LightGray
                };

                StackLayout noteheaderrc = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Orientation = StackOrientation.Horizontal
                };
                WrappedTruncatedLabel noteTitle = new WrappedTruncatedLabel()
                {
                    Text = vm.Title,
                    FontSize = 20
                };
                noteheaderrc.Children.Add(noteTitle);


                Button _notecancel = new Button()
                {
                    Text = "  CANCEL  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    BorderRadius = 0,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                _notecancel.Clicked += (sender, e) =>
                {
                    _popupLayout.DismissPopup();
                };
                Button _notesave = new Button()
                {
                    Text = "  SAVE  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    BorderRadius = 0,
                    HorizontalOptions = LayoutOptions.End
                };
                // Saves only when NoteText is not empty, so clearing the text and pressing save
                // does nothing; the delete button removes a note. After saving, the pin list and
                // the multi-button are told to update.
                _notesave.Clicked += async (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(vm.NoteText))
                    {
                        // The key is rebuilt from vm when the button is clicked.
                        _notekey = vm.NodeId > 0 ? vm.NodeId.ToString() : vm.Url;
                        await DependencyService.Get<IDataRepositoryService>().addNoteAsync(_notekey, vm.NoteText, vm.Title, vm.Url);
                        ViewModel.EventAggregator.GetEvent<UpdatePinEvent>().Publish(new UpdatePin { Title = vm.Title, Url = vm.Url, NodeId = vm.NodeId, IsInsert = true });
                        ViewModel.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Publish();
                        _popupLayout.DismissPopup();
                    }
                };
                Button _notedelete = new Button()
                {
                    Text = "  DELETE  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    BorderRadius = 0,
                    HorizontalOptions = LayoutOptions.End,
                    BindingContext = vm
                };
                _notedelete.Clicked += async (sender, e) =>
                {
                    // The view model comes from the button's BindingContext, which was set to vm
                    // above.
                    NodePageViewModel _vm = ((Button)sender).BindingContext as NodePageViewModel;
                    _notekey = _vm.NodeId > 0 ? _vm.NodeId.ToString() : _vm.Url;
                    await DependencyService.Get<IDataRepositoryService>().deleteNoteAsync(_notekey);
                    _vm.EventAggregator.GetEvent<UpdatePinEvent>().Publish(new UpdatePin { Title = _vm.Title, Url = _vm.Url, NodeId = _vm.NodeId, IsInsert = true });
                    _vm.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Publish();
                    _popupLayout.DismissPopup();
                };
                // A stored note replaces whatever NoteText vm had. With no stored note, vm keeps
                // its current text.
                if (note != null)
                {
                    vm.NoteText = note.value;
                }
                // Delete is shown only when there is text as the popup opens. For example, a
                // stored note "abc" shows it, and no note with an empty NoteText hides it.
                _notedelete.IsVisible = !String.IsNullOrEmpty(vm.NoteText);
                PlaceholderEditor _noteeditor = new PlaceholderEditor()
                {
                    Placeholder = "Notes",
                    BackgroundColor = Color.White,
                    HeightRequest = 200,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BindingContext = vm
                };
                _noteeditor.SetBinding(Editor.TextProperty, "NoteText");
                StackLayout notefooterrc = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 0, 8),
                    BackgroundColor = Color.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                };

                notefooterrc.Children.Add(_notecancel);
                notefooterrc.Children.Add(_notedelete);
                notefooterrc.Children.Add(_notesave);

                noterc.Children.Add(noteheaderrc);
                noterc.Children.Add(_noteeditor);
                noterc.Children.Add(notefooterrc);

                _notecontainer.Children.Add(noterc);
                _popupLayout.ShowPopup(_notecontainer, true);
            }
        }

        /// <summary>
        /// Shared by the menu-item event subscription and the toolkit branch of onMenuItemSelected.
        /// </summary>
        private async Task handleMenuItemSelectedEvent(MenuListItem obj)
        {
            await showtoolkitview(obj);
        }

        /// <summary>
        /// Does nothing unless the main page is visible; the alert is not queued here. On the main
        /// thread it clears the stored alert, loads the alert html and marks the alert read. It
        /// shows the html in a navigation page inside the modal host with a close button, or
        /// dismisses the modal when there is no html.
        /// </summary>
        public void handleDisplayNotificationAlert(NotificationItem nt)
        {
            if (App.MainPageIsVisible)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Settings.SetString("alerttoshow", "");

                    _modalLayout = new PopupLayout(App.ModalContainer);
                    _modalLayout.BackgroundColor = Color.White;
                    if (_modalLayout.IsPopupActive)
                    {
                        _modalLayout.DismissPopup();
                    }
                    else
                    {
                        PageViewContainer _alertviewcontainer = new PageViewContainer
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            BackgroundColor = App.MainColor
                        };
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            // On iOS the container is inset by App's safe top and bottom values.
                            _alertviewcontainer.Margin = new Thickness(0, App.IPhoneXSafeTop, 0, App.IPhoneXSafeBottom);
                        }
                        // A local miss triggers one fetch from the web service, then a second
                        // local read. If that still finds nothing, the html is empty and the modal
                        // is dismissed below.
                        Models.Alert a = await DependencyService.Get<IDataRepositoryService>().getAlertByIdAsync(nt.id);
                        if (a == null)
                        {
                            await Webservice.GetAlerts(nt.id);
                            a = await DependencyService.Get<IDataRepositoryService>().getAlertByIdAsync(nt.id);
                        }
                        // The alert is marked read and AlertsChanged is published before the html
                        // is checked, so this happens even when nothing is shown.
                        await ViewModel.DataRepositoryService.markasReadAlertAsync(nt.id);
                        App.eventAggregator.GetEvent<AlertsChangedEvent>().Publish();
                        NodePageViewModel nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator);
                        // The view model gets App.AlertId as its node id, not the notification's
                        // id.
                        nodeViewModel.NodeId = App.AlertId;
                        nodeViewModel.HidePin = true;
                        nodeViewModel.HideToolbarItems = true;
                        nodeViewModel.ShowToolbar = false;
                        nodeViewModel.HtmlString = a != null ? a.html : "";
                        if (!String.IsNullOrEmpty(nodeViewModel.HtmlString))
                        {
                            NodeView n = new NodeView()
                            {
                                BindingContext = nodeViewModel
                            };
                            n.loadview();
                            n.ShowCloseButton = true;
                            n.IsNotificationView = true;
                            n.Title = "Notification";

                            ToolkitNavigationPage _alertpg = new ToolkitNavigationPage(n)
                            {
                                BarBackgroundColor = App.MainColor,
                                BarTextColor = Color.FromHex("FFFFFF"),
                            };
                            _alertviewcontainer.Content = _alertpg;
                            _modalLayout.ShowPopup(_alertviewcontainer, true);
                        }
                        else
                        {
                            _modalLayout.DismissPopup();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Shows Settings.Disclaimer as html. Accept records the acceptance and pops this page, which
        /// App.ShowDisclaimer pushed as a modal page.
        /// </summary>
        public void handleDisplayDisclaimer(Disclaimer d)
        {

            _popupLayout = new PopupLayout(App.PopupContainer);
            _popupLayout.BackgroundColor = Color.White;
            if (_popupLayout.IsPopupActive)
            {
                _popupLayout.DismissPopup();
            }
            else
            {
                StackLayout _disclaimercontainer = new StackLayout()
                {
                    Padding = new Thickness(8, 60, 8, 8),
                    BackgroundColor = Color.DarkGray
                };

                StackLayout disclaimerrc = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    BackgroundColor = Color.LightGray,

                };

                ScrollView svdisclaimer = new ScrollView();
                svdisclaimer.HorizontalOptions = LayoutOptions.FillAndExpand;
                svdisclaimer.VerticalOptions = LayoutOptions.FillAndExpand;
                WebView _wvdisclaimer = new WebView();
                _wvdisclaimer.Source = new HtmlWebViewSource
                {
                    Html = Settings.Disclaimer
                };
                _wvdisclaimer.WidthRequest = 1;
                _wvdisclaimer.HeightRequest = 5000;
                svdisclaimer.Content = _wvdisclaimer;

                Button _disclaimeraccept = new Button()
                {
                    Text = "  ACCEPT  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    BorderRadius = 0,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                // Accept is the only button. It records the acceptance and pops the modal page
                // without closing the popup first.
                _disclaimeraccept.Clicked += async (sender, e) =>
                {
                    Settings.DisclaimerAccepted = true;
                    await App.Navigation.PopModalAsync();
                };

                StackLayout disclaimerfooter = new StackLayout()
                {
                    Padding = new Thickness(8, 8, 0, 8),
                    BackgroundColor = Color.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                };

                disclaimerfooter.Children.Add(_disclaimeraccept);

                disclaimerrc.Children.Add(svdisclaimer);
                disclaimerrc.Children.Add(disclaimerfooter);


                _disclaimercontainer.Children.Add(disclaimerrc);
                _popupLayout.ShowPopup(_disclaimercontainer, true);
            }
        }

        /// <summary>
        /// Sends six fields: the three typed values plus the node id, url and title from vm. For
        /// example, NodeId 0 is sent as "0". Nothing is sent if name, email or comment is empty,
        /// the same check the send button makes.
        /// </summary>
        private async Task sendfeedbackAsync(string name, string email, string comment, NodePageViewModel vm)
        {
            if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(email) && !String.IsNullOrEmpty(comment))
            {
                await Webservice.SendFeedback(new FeedbackFormModel
                {
                    fields =
                {
                    new field { alias = "name", label = "Name", value = name},
                    new field { alias = "email", label = "E-mail", value = email},
                    new field { alias = "comment", label = "Comment", value = comment},
                    new field { alias = "nodeid", label = "nodeid", value = vm.NodeId.ToString()},
                    new field { alias = "url", label = "url", value = vm.Url},
                    new field { alias = "nodename", label = "NodeTitle", value = vm.Title}
                },
                    subject = $"App feedback from '{"portal.example"}'"
                });
            }
        }

        /// <summary>
        /// Moves the menu only in the requested direction. Closing an already closed menu, or
        /// opening an open one, does nothing.
        /// </summary>
        private void AnimateMenu(bool closemenu)
        {
            if (IsOpen && closemenu)
            {
                CloseRight();
            }
            if (!IsOpen && !closemenu)
            {
                OpenRight();
            }
        }

        public void dotoggle()
        {
            if (IsOpen)
            {
                CloseRight();
            }
            else
            {
                OpenRight();
            }
        }

        /// <summary>
        /// Worked out from PageContainer's offset rather than a flag, so it turns true as soon as
        /// an opening animation moves the content below zero.
        /// </summary>
        bool IsOpen => PageContainer.TranslationX < 0;

        /// <summary>
        /// Always starts both views from 0. They move to -(Width - slidewidth) during the first
        /// half of the 100 ms timeline, so within 50 ms. For example, width 360 and slidewidth 80
        /// give -280, which leaves 80 of the content visible at the left edge. The overlay becomes
        /// visible when the animation finishes.
        /// </summary>
        public void OpenRight()
        {
            Animation parentAnimation = new Animation();
            var transitionAnimation = new Animation((d) => { PageContainer.TranslationX = d; }, 0, (-(PageContainer.Width - Common.slidewidth)), Easing.Linear);
            var transitionAnimation2 = new Animation((d) => { Overlay.TranslationX = d; }, 0, (-(Overlay.Width - Common.slidewidth)), Easing.Linear);
            parentAnimation.Add(0, 0.5, transitionAnimation);
            parentAnimation.Add(0, 0.5, transitionAnimation2);
            parentAnimation.Commit(this, "OpenAnimation", 16, 100, finished: (v, c) =>
            {
                Overlay.IsVisible = true;
            });
        }

        /// <summary>
        /// Moves only PageContainer back to 0, over 100 ms. The overlay keeps its offset but is
        /// hidden at once and again when the animation finishes; OpenRight sets its offset again
        /// next time.
        /// </summary>
        public void CloseRight()
        {
            var animationClose = new Animation((d) => { PageContainer.TranslationX = d; }, (-(PageContainer.Width - Common.slidewidth)), 0, Easing.Linear);
            animationClose.Commit(PageContainer, "Close", 16, 100, finished: (v, c) =>
            {
                Overlay.IsVisible = false;
            });
            Overlay.IsVisible = false;

        }

        /// <summary>
        /// Applies the open or closed position at once, with zero length, for the new width. For
        /// example, an open menu with slidewidth 60 on a page now 700 wide moves both views to
        /// -640.
        /// </summary>
        private void handleRotatedEvent(Dimension obj)
        {
            if (IsOpen)
            {
                Overlay.TranslationX = -(PageContainer.Width - Common.slidewidth);
                PageContainer.TranslateTo(-(PageContainer.Width - Common.slidewidth), 0, 0);
            }
            else
            {
                PageContainer.TranslateTo(0, 0, 0);
                Overlay.TranslateTo(0, 0, 0);
            };
        }


    }
}
