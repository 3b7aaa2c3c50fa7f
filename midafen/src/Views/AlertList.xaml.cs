/*
 * A notification list page. Selecting an alert marks it read, reloads the list and pushes a
 * closable NodeView that shows the alert's HTML with no toolbar or pin. Deleting an alert marks it
 * read and deleted, drops the view model's subscriptions and publishes AlertDeletedEvent with the
 * alert's id. Both handlers publish AlertsChangedEvent, so every shown BasePage recounts its
 * unread alerts. Both handlers reach the view model through the binding context, which must be set
 * before they fire.
 */
using System;
using midafen.Controls;
using midafen.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace midafen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertList : BasePage
    {
        public AlertListViewModel ViewModel => BindingContext as AlertListViewModel;

        public AlertList()
        {
            InitializeComponent();
            Title = "Notifications";
            BackgroundColor = Color.White;
            
            listView.ItemSelected += async (sender, e) =>
            {
                try
                {
                    // The selected value must be an AlertViewModel; the cast yields null for
                    // anything else, and reading Id then throws.
                    AlertViewModel alert = e.Value as AlertViewModel;
                    await ViewModel.DataRepositoryService.markasReadAlertAsync(alert.Id);

                    // Reloading after the mark-read call picks up the alert's new read state
                    // before the node page covers the list.
                    await ViewModel.LoadDataAsync();
                    NodePageViewModel nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator);
                    nodeViewModel.NodeId = alert.Id;
                    nodeViewModel.HidePin = true;
                    nodeViewModel.HideToolbarItems = true;
                    nodeViewModel.ShowToolbar = false;
                    // The node page gets the alert's HTML directly from the alert view model,
                    // keyed by the alert's id.
                    nodeViewModel.HtmlString = alert.Html;

                    NodeView nodeView = new NodeView();
                    nodeView.IsNotificationView = true;
                    nodeView.BindingContext = nodeViewModel;
                    nodeView.loadview();
                    nodeView.ShowCloseButton = true;
                    nodeView.Title = "";

                    // Publishing before the push lets the bell counts of shown pages drop by the
                    // alert just read.
                    App.eventAggregator.GetEvent<AlertsChangedEvent>().Publish();
                   
                    // Navigation here belongs to the navigation page that hosts this list, so the
                    // node page opens inside the same container.
                    await Navigation.PushAsync(nodeView);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return;
            };

            listView.DeleteItem += async (sender, e) =>
            {
                AlertViewModel alert = e.Value as AlertViewModel;
                //we should delete alert here using node id
                await ViewModel.DataRepositoryService.markasReadAlertAsync(alert.Id);
                await ViewModel.DataRepositoryService.markasDeleteAlertAsync(alert.Id);

                ViewModel.Unsubscribe();
                // The alert's id travels with the event so that subscribers can tell which alert
                // was removed.
                ViewModel.EventAggregator.GetEvent<AlertDeletedEvent>().Publish(alert.Id);

                App.eventAggregator.GetEvent<AlertsChangedEvent>().Publish();
                return;
            };

        }

        protected override void OnDisappearing ()
        {
            base.OnDisappearing ();
            // The binding context may be unset, and the check keeps disappearing from throwing.
            if (ViewModel != null) {
                ViewModel.Unsubscribe ();
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();          


            // The list shows no home, alerts, search or menu items; each setter rebuilds
            // ToolbarItems, so the toolbar ends up empty.
            ShowAlertButton = false;
            ShowSearchButton = false;
            ShowHomeButton = false;
            ShowHamburgerButton = false;
            BackgroundColor = Color.White;

            if (ViewModel != null) {
                // Data is reloaded on each appearing, so returning from a node page shows current
                // read states.
                await ViewModel.LoadDataAsync();
                ViewModel.AnalyticsService.LogEvent (Device.RuntimePlatform.ToString() + " : Alert List Open");
            }
        }



    }
}
