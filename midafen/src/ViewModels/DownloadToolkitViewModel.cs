/*
 * Lists the toolkits available for download, keeps that list current, and tracks each toolkit's
 * download progress. LoadDataAsync pulls cells from DataRepositoryService, resets each one and
 * swaps them into Toolkits in one step. ReloadCommand, FeedUpdatedEvent and a finished download
 * all end in LoadDataAsync. DownloadProgressEvent messages update the matching cell. A progress of
 * 1 marks the cell installed and publishes follow-up events. SubmitAccessKey checks a password for
 * SelectedToolkitId and publishes StartDownloadToolkitEvent only when the check passes.
 */
using Xamarin.Forms;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Connectivity;
using System.Collections;
using System.Threading.Tasks;
using MvvmHelpers;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

using midafen.Models;
#region Events
using midafen.Events;
#endregion

namespace midafen.ViewModels
{
    public class DownloadToolkitViewModel : ViewModelBase
    {
        #region properties
        private string _description = "Toolkits are bundles of useful information and resources. " +
                                      "This is a list of all available Toolkits." +
                                      " Click on a Toolkit to download and use it.\n" + "To " +
                                      "download additional toolkits or move from one toolkit to " +
                                      "another, click on the menu icon top right on any app page. " +
                                      "Then click on the green cloud icon that appears bottom right.";

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }
        List<string> holderList = new List<string>();
        private string _accesskeytext = "";

        public string AccessKeyText
        {
            get => _accesskeytext;
            set => SetProperty(ref _accesskeytext, value);
        }

        private string _passwordboxtext = "Please Enter Password";

        public string PasswordBoxText
        {
            get => _passwordboxtext;
            set => SetProperty(ref _passwordboxtext, value);
        }

        private bool _ismodal = false;

        public bool IsModal
        {
            get => _ismodal;
            set => SetProperty(ref _ismodal, value);
        }

        private bool _popupisvisible = false;

        public bool PopupIsVisible
        {
            get => _popupisvisible;
            set => SetProperty(ref _popupisvisible, value);
        }

        private bool _errorisvisible;

        public bool ErrorIsVisible
        {
            get => _errorisvisible;
            set => SetProperty(ref _errorisvisible, value);
        }

        private int _selectedtoolkitid = 0;

        public int SelectedToolkitId
        {
            get => _selectedtoolkitid;
            set => SetProperty(ref _selectedtoolkitid, value);
        }
        private string _errormessage = "Incorrect Password, Please Try Again";

        public string ErrorMessage
        {
            get => _errormessage;
            set => SetProperty(ref _errormessage, value);
        }

        /// <summary>
        /// Bound list of toolkit cells. It is refilled through ReplaceRange rather than replaced,
        /// so bindings keep the same collection instance.
        /// </summary>
        private ObservableRangeCollection<ToolkitDownloadCellModel> _toolkits = new ObservableRangeCollection<ToolkitDownloadCellModel>();

        public ObservableRangeCollection<ToolkitDownloadCellModel> Toolkits
        {
            get => _toolkits;
            set => SetProperty(ref _toolkits, value);
        }


        /// <summary>
        /// Compared against a finished toolkit's id in UpdateCompleteUpdateCell to decide whether
        /// AutoInstallCompletedEvent is also raised.
        /// </summary>
        public int BranchToolkitId { get; set; }


        public bool IsLoading { get; set; }

        /// <summary>
        /// The command to invoke when the user is done.
        /// </summary>
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand ClosePopupCommand { get; set; }
        public DelegateCommand SubmitAccessKeyCommand { get; set; }


        private Command reloadCommand;
        public Command ReloadCommand
        {
            // Created on first access. The can-execute delegate reads IsRefreshing, and
            // ExecuteReloadCommand checks the same flag again, so a reload already in progress is
            // not started a second time.
            get { return reloadCommand ?? (reloadCommand = new Command(ExecuteReloadCommand, () => !IsRefreshing)); }
        }

        /// <summary>
        /// When the host is reachable, this fetches fresh data through Webservice.GetData, reloads
        /// the list, publishes ReloadDownloadToolkitEvent and then fetches alerts. When offline, it
        /// reloads from the data already stored and publishes the same event.
        /// </summary>
        public async void ExecuteReloadCommand()
        {
            if (!IsRefreshing)
            {
                // Probes port 80 with a 2000 ms timeout. The result is stored in the shared
                // App.IsConnected rather than a local, so other code sees the latest reachability.
                App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("toolkit-content.example", 80, 2000);
                if (App.IsConnected)
                {
                    IsRefreshing = true;
                    await Webservice.GetData();
                    await LoadDataAsync();
                    App.eventAggregator.GetEvent<ReloadDownloadToolkitEvent>().Publish();
                    IsRefreshing = false;

                    // Runs after IsRefreshing is cleared, so the refresh indicator does not wait
                    // on the alerts request.
                    await Webservice.GetAlerts(0);
                }
                else
                {
                    IsRefreshing = true;
                    await LoadDataAsync();
                    App.eventAggregator.GetEvent<ReloadDownloadToolkitEvent>().Publish();
                    // Keeps the refresh indicator visible for at least one second, because the
                    // local reload can finish almost at once.
                    await Task.Delay(1000);
                    IsRefreshing = false;
                }
            }
        }

        private bool _isrefreshing;
        public bool IsRefreshing
        {
            get => _isrefreshing;
            set
            {
                SetProperty(ref _isrefreshing, value);
                // SetProperty raises a change only when the value differs; this extra call raises
                // it every time the setter runs.
                RaisePropertyChanged(nameof(IsRefreshing));
            }
        }
        #endregion

        #region Constructors
        public DownloadToolkitViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            this.Init(navigationService, ea);
            IsLoading = false;

            // Both subscriptions go through the static App.eventAggregator and stay in place for
            // the life of this instance.
            App.eventAggregator.GetEvent<FeedUpdatedEvent>().Subscribe(handleFeedUpdatedEvent);
            App.eventAggregator.GetEvent<DownloadProgressEvent>().Subscribe(handleProgress);


            ClosePopupCommand = new DelegateCommand(ClosePopup);
            SubmitAccessKeyCommand = new DelegateCommand(SubmitAccessKey);
        }

        private void handleFeedUpdatedEvent()
        {
            // RunSync blocks the thread that published the event until the list has been reloaded.
            AsyncHelpers.RunSync(async () => await LoadDataAsync());
        }

        private void ClosePopup()
        {
            PopupIsVisible = false;
        }

        private void SubmitAccessKey()
        {
            AsyncHelpers.RunSync(async () => await SubmitAccessKeyAsync());

        }

        /// <summary>
        /// An empty or null key does nothing and leaves the popup as it is. A rejected key keeps
        /// the popup open with the error shown, while an accepted key hides both and starts the
        /// download for SelectedToolkitId.
        /// </summary>
        private async Task SubmitAccessKeyAsync()
        {
            if (!string.IsNullOrEmpty(AccessKeyText))
            {
                if (await DataRepositoryService.CheckAccessKeyAsync(AccessKeyText, SelectedToolkitId))
                {
                    PopupIsVisible = false;
                    ErrorIsVisible = false;
                    EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(SelectedToolkitId);
                }
                else
                {
                    PopupIsVisible = true;
                    ErrorIsVisible = true;
                }
            }
        }

        public override async Task LoadDataAsync()
        {
            IEnumerable<ToolkitDownloadCellModel> cells = new List<ToolkitDownloadCellModel>();

            List<ToolkitDownloadCellModel> tmp = new List<ToolkitDownloadCellModel>();
            // The empty list created above is replaced by the repository result before it is ever
            // read.
            cells = await DataRepositoryService.getToolkitsForDownloadAsync();
            foreach (var c in cells)
            {
                // Progress -1 is the value handleProgress treats as "not installing", so every
                // reload starts cells in that state.
                c.Progress = -1;
                c.Title = c.Title;
                c.Size = c.Size;

                // Init runs before MainColor is set, and MainColor comes from the app-wide
                // App.MainColor.
                c.Init();
                c.MainColor = App.MainColor;
                tmp.Add(c);
            }


            // An empty result leaves the current list on screen instead of clearing it.
            if (tmp.Count > 0)
                Toolkits.ReplaceRange(tmp);


        }

        /// <summary>
        /// Messages whose Id matches no cell are ignored. For example, 0.4 only moves the bar, 1
        /// (within 1e-15) completes the install and reloads, and -1 clears Installed and
        /// Installing. A value of 0 or another negative only sets Progress.
        /// </summary>
        private async void handleProgress(ProgressMessage obj)
        {
            ToolkitDownloadCellModel currentCell = Toolkits.Where((t) => t.Id == obj.Id).FirstOrDefault();

            if (currentCell != null)
            {
                currentCell.Progress = obj.Progress;
                if (obj.Progress > 0)
                {
                    // A tolerance is used instead of == 1 because Progress is floating point.
                    if (Math.Abs(obj.Progress - 1) < 1e-15)
                    {

                        UpdateCompleteUpdateCell(obj.Id);
                        // The list is reloaded so the cell leaves the installing state and counts
                        // its tools again.
                        await LoadDataAsync();
                    }
                }
                else if (obj.Progress == -1)
                {
                    currentCell.Installed = false;
                    currentCell.Installing = false;
                }
            }
        }

        /// <summary>
        /// Marks the cell installed and publishes RegisterNotificationEvent with an empty list. A
        /// toolkit id not present in Toolkits publishes nothing.
        /// </summary>
        private void UpdateCompleteUpdateCell(int toolkitid)
        {
            ToolkitDownloadCellModel currentCell = Toolkits.Where((t) => t.Id == toolkitid).FirstOrDefault();

            if (currentCell != null)
            {
                currentCell.Installed = true;

                EventAggregator.GetEvent<RegisterNotificationEvent>().Publish(new List<string>());

                // Only the toolkit whose id matches BranchToolkitId also raises
                // AutoInstallCompletedEvent.
                if (toolkitid == BranchToolkitId)
                {
                    EventAggregator.GetEvent<AutoInstallCompletedEvent>().Publish(toolkitid);
                }

            }

        }
        /// <summary>
        /// Nothing is loaded on navigation; the list is filled through ReloadCommand or the feed
        /// and progress events.
        /// </summary>
        public override void OnNavigatedTo(NavigationParameters parameters)
        {
        }
        #endregion
    }
}
