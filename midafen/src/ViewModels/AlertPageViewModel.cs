/*
 * Backs a single alert page that carries the alert's id and HTML, plus two visibility flags that
 * both start true. Its only action, CloseModalCommand, publishes CloseModalEvent on the event
 * aggregator so listeners can dismiss the modal. The Subscribe and Unsubscribe overrides add
 * nothing to the base behaviour.
 */
using System;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

namespace midafen.ViewModels
{
    public class AlertPageViewModel : ViewModelBase
    {
        public DelegateCommand CloseModalCommand { get; set; }
        /// <summary>
        /// AlertId and HtmlString are plain auto-properties, so changing them after binding raises
        /// no change notification.
        /// </summary>
        public int AlertId { get; set; }
        public string HtmlString { get; set; }

        private bool _hidePin = true;
        public bool HidePin
        {
            get { return _hidePin; }
            set { SetProperty(ref _hidePin, value); }
        }

        private bool _hideToolbarItems = true;

        public bool HideToolbarItems
        {
            get { return _hideToolbarItems; }
            set { SetProperty(ref _hideToolbarItems, value); }
        }

        public AlertPageViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);
            CloseModalCommand = new DelegateCommand(DoCloseModalCommand);
        }
        private void DoCloseModalCommand()
        {
            EventAggregator.GetEvent<CloseModalEvent>().Publish();
        }

        public override void Unsubscribe()
        {
            base.Unsubscribe();
        }

        public override void Subscribe()
        {
            base.Subscribe();
        }
    }
}
