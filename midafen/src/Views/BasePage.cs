/*
 * A base content page that builds its toolbar from Show* flags and opens the alert list and search
 * as pop-ups. Each flag setter rebuilds ToolbarItems, and a toolbar command runs only while the
 * binding context is a ViewModelBase. On appearing, the page rebuilds its toolbar, subscribes to
 * AlertsChangedEvent to refresh the bell's unread count and publishes UpdateToolbarEvent; it
 * unsubscribes on disappearing. Opening a pop-up subscribes to ClosePopupEvent, and ClosePopup
 * dismisses the pop-up, drops that subscription, rebuilds the toolbar and publishes
 * UpdateToolbarEvent again.
 */
using System;
using Xamarin.Forms;
using midafen.ViewModels;
using Plugin.SimpleAudioPlayer;
using midafen.Controls;

namespace midafen.Views
{
    public class BasePage : ContentPage
    {
        public ViewModelBase BaseViewModel => BindingContext as ViewModelBase;

        /// <summary>
        /// Holds the alert list pop-up; each ShowAlertListAction that opens the list replaces it.
        /// </summary>
        public PageViewContainer _alertviewcontainer;
        /// <summary>
        /// The pop-up layout over App.PopupContainer. Each show action makes a new one, and
        /// ClosePopup dismisses the latest.
        /// </summary>
        public PopupLayout _popupLayout;

        /// <summary>
        /// The search pop-up of the last ShowSearchAction; ClosePopup unfocuses it before
        /// dismissing.
        /// </summary>
        private SearchView _sv;

        private bool _showalertbutton;
        private bool _showsearchbutton;
        private bool _showhomebutton;
        private bool _showhamburgerbutton;
        private bool _showclosebutton;

        // Each flag rebuilds the toolbar, so pages that are not (yet) shown already carry their items.
        public Boolean ShowAlertButton { get => _showalertbutton; set { _showalertbutton = value; UpdateToolbarItems(); } }
        public Boolean ShowSearchButton { get => _showsearchbutton; set { _showsearchbutton = value; UpdateToolbarItems(); } }
        public Boolean ShowHomeButton { get => _showhomebutton; set { _showhomebutton = value; UpdateToolbarItems(); } }
        public Boolean ShowHamburgerButton { get => _showhamburgerbutton; set { _showhamburgerbutton = value; UpdateToolbarItems(); } }

        public Boolean ShowCloseButton { get => _showclosebutton; set { _showclosebutton = value; UpdateToolbarItems(); } }

        public Boolean IsNotificationView { get; set; }



        public BasePage()
        {
        }

        protected override void OnDisappearing ()
        {
            base.OnDisappearing ();
            // This pairs with the subscription in OnAppearing, so a hidden page stops recounting
            // alerts.
            App.eventAggregator.GetEvent<AlertsChangedEvent>().Unsubscribe(handleAlertsChangedEvent);
        }

        protected override void OnAppearing ()
        {
            base.OnAppearing ();

            UpdateToolbarItems();
            // Alerts fetched, read or deleted while the page is shown change the bell's count.
            App.eventAggregator.GetEvent<AlertsChangedEvent>().Subscribe(handleAlertsChangedEvent);

            // Published after subscribing, so listeners can refresh their toolbars once this page
            // is shown.
            App.eventAggregator.GetEvent<UpdateToolbarEvent>().Publish();
        }

        protected override void OnSizeAllocated (double width, double height)
        {
            base.OnSizeAllocated (width, height);
        }

        public void GoHomeAction() {
            // Navigation home is left to the subscribers of GoHomeEvent.
            BaseViewModel.EventAggregator.GetEvent<GoHomeEvent>().Publish();
        }

        public void ShowAlertListAction() {

            // Subscribing before opening lets a ClosePopupEvent dismiss this pop-up, such as one
            // published by CloseAction on a node page opened from the list.
            BaseViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Subscribe(handleClosePopupEvent);

            _popupLayout = new PopupLayout(App.PopupContainer);
            _popupLayout.BackgroundColor = Color.White;
			// If the new layout reports an active pop-up, the call only dismisses it, so the bell
			// button toggles the list.
			if (_popupLayout.IsPopupActive) {
				_popupLayout.DismissPopup();
			} else {
                _alertviewcontainer = new PageViewContainer () {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					BackgroundColor = App.MainColor
				};
                if (Device.RuntimePlatform == "iOS"){
                    // The margin adds the safe-area insets on iOS; for example, a safe top of 44
                    // gives a top margin of 52.
                    _alertviewcontainer.Margin = new Thickness(8, App.IPhoneXSafeTop + 8, 8, App.IPhoneXSafeBottom + 8);
                }
					// The list runs inside its own navigation page, so the node pages it pushes
					// open within the pop-up.
					ToolkitNavigationPage _tkn = new ToolkitNavigationPage(new AlertList()) {
						BarBackgroundColor = App.MainColor,
						BarTextColor = Color.FromHex("FFFFFF")
					};
                    _alertviewcontainer.Content = _tkn;

                    _popupLayout.ShowPopup(_alertviewcontainer, true);
			}
        }

        public void ShowSearchAction ()
        {
            BaseViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Subscribe(handleClosePopupEvent);

            _popupLayout = new PopupLayout(App.PopupContainer);
            // This is the same toggle as the alert list: an active pop-up is dismissed instead of
            // a second one being opened.
            if (_popupLayout.IsPopupActive) {
                _popupLayout.DismissPopup();
            } else {
                // Unlike the alert container's margin, which is set only on iOS, this padding adds
                // the safe-area insets plus 8 on every platform.
                _sv = new SearchView () {
                    Padding = new Thickness(8, App.IPhoneXSafeTop+8, 8, App.IPhoneXSafeBottom + 8),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };
                // The inner controls are found by their XAML names, so renaming them in SearchView
                // makes these lookups return null.
                _sv.FindByName<StackLayout>("searchboxcontainer").BackgroundColor = App.MainColor;

                var _searchbox = _sv.FindByName<Entry>("searchbox");
                _sv.FindByName<midafen.Controls.ImageButton>("closesearchButton").Command = new Prism.Commands.DelegateCommand (ClosePopup);
                _sv.FindByName<ListView>("listView").ItemSelected += async (sender, e) => {
					// The selected result's node id drives both the pin check and the HTML fetch
					// before the node page is built.
					SearchResultItem m = e.SelectedItem as SearchResultItem;
					NodePageViewModel nodeViewModel = new NodePageViewModel ( BaseViewModel.NavigationService, BaseViewModel.EventAggregator);
					nodeViewModel.NodeId = (m).nodeid;
					nodeViewModel.Title = m.title;
                    bool p = await DependencyService.Get<IDataRepositoryService>().PinExist(m.nodeid, "");
					nodeViewModel.Unpinned = (!p);
					nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", m.nodeid, "");
					NodeView nc = new NodeView ();
					nc.ShowHomeButton = true;
					nc.ShowAlertButton = true;
					nc.ShowSearchButton = true;
					nc.ShowHamburgerButton = true;
					nc.BindingContext = nodeViewModel;
					nc.loadview ();
					// The pop-up is closed before the push, and the node page goes onto
					// App.ToolkitNavigation rather than into the pop-up.
					ClosePopup ();
					// The search term is read from the entry at selection time, which gives the
					// text that produced the chosen result.
					nodeViewModel.AnalyticsService.LogEvent (Device.RuntimePlatform.ToString() + "_search",
	                                                   "Search_Term", _searchbox.Text);
					await App.ToolkitNavigation.PushAsync (nc);

				};
			
                // A fresh SearchViewModel is bound on each opening, so no earlier results carry
                // over.
                _sv.BindingContext = new SearchViewModel (BaseViewModel.NavigationService, BaseViewModel.EventAggregator);
                _popupLayout.ShowPopup(_sv,true);
								
                // Focus is set after ShowPopup, once the search view is in the pop-up.
                _sv.SetFocus ();
            }
		}

		public void ClosePopup() {
            // The close subscription of ShowSearchAction or the alert list goes with the pop-up, whatever closes it.
            BaseViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Unsubscribe(handleClosePopupEvent);
            // ClosePopup can run with nothing open; it then only rebuilds the toolbar and
            // publishes the update.
            if (_popupLayout != null && _popupLayout.IsPopupActive) {
                if (_sv != null)
                {
                    _sv.SetUnFocus();
                }
				_popupLayout.DismissPopup ();

			}
            UpdateToolbarItems();
            BaseViewModel.EventAggregator.GetEvent<UpdateToolbarEvent>().Publish();
		}

        private void handleClosePopupEvent()
        {
            // ClosePopup repeats this unsubscribe, so either path drops the handler.
            BaseViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Unsubscribe(handleClosePopupEvent);
            ClosePopup();
        }

        public void ToggleMenuAction() {
            BaseViewModel.EventAggregator.GetEvent<ToggleMenuEvent>().Publish();
        }

        /// <summary>
        /// Closes the modal or pop-up this page is shown in.
        /// </summary>
        public void CloseAction() {
            BaseViewModel.EventAggregator.GetEvent<CloseModalEvent>().Publish();
            BaseViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Publish();
        }

        /// <summary>
        /// Rebuilds ToolbarItems from the Show* flags: home, alerts (with the unread count), search,
        /// menu and close. The actions need a ViewModelBase binding context.
        /// </summary>
        public void UpdateToolbarItems()
        {
            // Every Show* setter and each appearing call this, so clearing first keeps items from
            // piling up; the order of the Adds below sets the toolbar order.
            ToolbarItems.Clear();
            if (ShowHomeButton)
            {
                ToolbarItems.Add(CreateToolbarItem("Home", "toolbar.home", Common.BACK_ICON, GoHomeAction));
            }
            if (ShowAlertButton)
            {
                var alertitem = CreateToolbarItem("Alerts", "toolbar.alerts", Common.BELL_ICON, ShowAlertListAction);
                ToolbarItems.Add(alertitem);
                // The count is fetched without awaiting, so the item reads "Alerts" until the
                // repository answers.
                UpdateAlertCountAsync(alertitem);
            }
            if (ShowSearchButton)
            {
                ToolbarItems.Add(CreateToolbarItem("Search", "toolbar.search", Common.SEARCH_ICON, ShowSearchAction));
            }
            if (ShowHamburgerButton)
            {
                ToolbarItems.Add(CreateToolbarItem("Menu", "toolbar.menu", Common.HAMBURGER_ICON, ToggleMenuAction));
            }
            if (ShowCloseButton)
            {
                ToolbarItems.Add(CreateToolbarItem("Close", "toolbar.close", Common.CLOSE_ICON, CloseAction));
            }
        }

        private ToolbarItem CreateToolbarItem(string text, string automationid, string icon, Action action)
        {
            return new ToolbarItem
            {
                Text = text,
                AutomationId = automationid,
                IconImageSource = icon,
                Order = ToolbarItemOrder.Primary,
                Command = new Command(() =>
                {
                    // The check runs at tap time, because every action reaches the event
                    // aggregator through BaseViewModel.
                    if (BaseViewModel != null)
                    {
                        action();
                    }
                })
            };
        }

        private void handleAlertsChangedEvent()
        {
            // Items are matched by automation id, because the alert item's text changes with the
            // count.
            foreach (var item in ToolbarItems)
            {
                if (item.AutomationId == "toolbar.alerts")
                {
                    UpdateAlertCountAsync(item);
                }
            }
        }

        private async void UpdateAlertCountAsync(ToolbarItem item)
        {
            try
            {
                var repository = DependencyService.Get<IDataRepositoryService>();
                // With no repository or no App.Connection, the label and counts stay as they were.
                if (repository == null || App.Connection == null)
                {
                    return;
                }
                int count = await repository.getUnreadCount(App.ToolkitId);
                // The label and the view model counts are set on the main thread, as both are UI
                // state.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // For example, a count of 3 gives "Alerts (3)" and UnreadAlertCount "3"; a
                    // count of 0 gives "Alerts" and an empty string.
                    item.Text = count > 0 ? $"Alerts ({count})" : "Alerts";
                    if (BaseViewModel != null)
                    {
                        BaseViewModel.AlertCount = count;
                        BaseViewModel.UnreadAlertCount = count > 0 ? count.ToString() : "";
                    }
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
