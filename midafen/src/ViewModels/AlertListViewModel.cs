/*
 * Holds the alert rows for the notifications screen and keeps them in step with the alert store.
 * LoadDataAsync replaces the whole list from DataRepositoryService. The constructor subscribes two
 * handlers: AlertDeletedEvent removes one row, and AlertsChangedEvent triggers a full reload. The
 * Close command drops both subscriptions, while Unsubscribe only defers to the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using midafen.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;


namespace midafen.ViewModels
{

    public class AlertListViewModel : ViewModelBase
    {
        private ObservableCollection<AlertViewModel> _alerts = new ObservableCollection<AlertViewModel>
        {
        };

        public ObservableCollection<AlertViewModel> Alerts
        {
            get { return _alerts; }
            set
            {
                SetProperty(ref _alerts, value);
            }
        }

        public DelegateCommand CloseCommand { get; set; }

        public AlertListViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);
            Title = "Notifications";
            CloseCommand = new DelegateCommand(Close);

            //subscribe to alerts deleted
            this.EventAggregator.GetEvent<AlertDeletedEvent>().Subscribe(handleAlertDeletedEvent);
            //and when alerts are reloaded
            App.eventAggregator.GetEvent<AlertsChangedEvent>().Subscribe(handleReloadAlert);
        }
        private void handleAlertDeletedEvent(int id)
        {
            // FirstOrDefault yields null when no row has this id, so a delete for an alert that is
            // not listed is ignored.
            var alert = Alerts.Where(a => a.Id == id).FirstOrDefault();

            if (Alerts != null && alert != null)
            {
                Alerts.Remove(alert);
            }
        }
        /// <summary>
        /// Event handlers return void, so the reload runs without the publisher waiting for it to
        /// finish.
        /// </summary>
        private async void handleReloadAlert()
        {
            await LoadDataAsync();
        }
        public override void Unsubscribe()
        {
            base.Unsubscribe();
        }
        private void Close()
        {
            App.eventAggregator.GetEvent<AlertsChangedEvent>().Unsubscribe(handleReloadAlert);
            //unsubscribe from alert deleted event
            this.EventAggregator.GetEvent<AlertDeletedEvent>().Unsubscribe(handleAlertDeletedEvent);

        }
        public override async Task LoadDataAsync()
        {
            await base.LoadDataAsync();

            var alerts = await DataRepositoryService.GetAllAlertsAsync();

            // Clearing and re-adding keeps the same collection instance, so bindings to Alerts
            // receive reset and add notifications rather than a property change.
            Alerts.Clear();
            foreach (var alert in alerts)
            {
                // The stored read and deleted flags are integers, and only 1 maps to true; 0 or
                // any other value reads as false.
                Alerts.Add(new AlertViewModel { Id = alert.id, Title = alert.title, Description = alert.description, Html = alert.html, Read = alert.read == 1, Deleted = alert.deleted == 1, Date = alert.date, SortOrder = alert.sortorder });
            }
        }
        /// <summary>
        /// Setting Read also updates NotRead and the row colour inside AlertViewModel; an id that
        /// is not listed leaves everything unchanged.
        /// </summary>
        public void MarkAsRead(int id)
        {
            var currentAlertViewModel = Alerts.FirstOrDefault(i => i.Id == id);

            if (currentAlertViewModel != null)
            {
                currentAlertViewModel.Read = true;
            }
        }
    }
}
