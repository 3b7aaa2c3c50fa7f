/*
 * Shows overall download progress during startup. The constructor subscribes to
 * DownloadProgressEvent on App's aggregator, and handleProgress copies the value of each
 * qualifying message onto Progress. Unsubscribe detaches the handler when the page is done.
 */
using System;
using midafen.Models;
using Prism.Navigation;
using Prism.Events;
using Xamarin.Forms;

namespace midafen.ViewModels
{
    public class StartupViewModel : ViewModelBase
    {
        float _progress;
        public float Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                SetProperty(ref _progress, value);
            }
        }

        public StartupViewModel(INavigationService navigationService, IEventAggregator ea) : base()
        {
            Init(navigationService, ea);

            App.eventAggregator.GetEvent<Events.DownloadProgressEvent>().Subscribe(handleProgress);
        }

        void handleProgress(ProgressMessage obj)
        {
            // Only messages with Id -1 are shown here; messages carrying a tool's node id are left
            // to that tool's tile.
            if (obj.Id == -1)
            {
                // The update is posted to the main thread, where bound properties are changed.
                Device.BeginInvokeOnMainThread(() => Progress = obj.Progress);
            }
        }

        public override void Unsubscribe()
        {
            App.eventAggregator.GetEvent<Events.DownloadProgressEvent>().Unsubscribe(handleProgress);
        }
    }
}
