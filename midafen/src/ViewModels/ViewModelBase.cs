/*
 * Serves as the base class for page view models. It holds bindable layout, title and alert-count
 * properties and the shared service fields, and provides virtual LoadDataAsync, Subscribe,
 * Unsubscribe and navigation hooks that do nothing until overridden. The service fields are set
 * only by Init, so each subclass calls Init in its constructor before using them.
 */
using System.Collections.Generic;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism.Events;
using Prism.Navigation;
using Prism.Mvvm;
using System.Threading.Tasks;
using midafen.Helpers;
using midafen.Interfaces;
using midafen.Models;
using MvvmHelpers;
using midafen.Events;

namespace midafen.ViewModels
{
    public class ViewModelBase : BindableBase, INavigationAware, INavigatedAware
    {
        int _toolbarheight;
        public int ToolbarHeight
        {
            get
            {
                return _toolbarheight;
            }

            set
            {
                SetProperty(ref _toolbarheight, value);
            }
        }

        int _statusbarheight;
        public int StatusbarHeight
        {
            get
            {
                return _statusbarheight;
            }

            set
            {
                SetProperty(ref _statusbarheight, value);
            }
        }

        /// <summary>
        /// The top padding is read from App.StatusbarHeight once, at construction; later changes to
        /// that value do not reach an existing view model.
        /// </summary>
        Thickness _toolbarthickness = new Thickness(0, App.StatusbarHeight, 0, 0);
        public Thickness ToolbarThickness
        {
            get
            {
                return _toolbarthickness;
            }

            set
            {
                SetProperty(ref _toolbarthickness, value);
            }
        }

        bool _hasBackButton = true;
        public bool HasBackButton
        {
            get
            {
                return _hasBackButton;
            }

            set
            {
                SetProperty(ref _hasBackButton, value);
            }
        }

        int _screenheight;
        public int ScreenHeight
        {
            get
            {
                return _screenheight;
            }

            set
            {
                SetProperty(ref _screenheight, value);
            }
        }

        List<ToolbarItem> _pagetoolbaritems = new List<ToolbarItem>();
        public List<ToolbarItem> PageToolbarItems
        {
            get
            {
                return _pagetoolbaritems;
            }

            // The setter replaces the list without raising PropertyChanged.
            set
            {
                _pagetoolbaritems = value;
            }
        }

        int _id;
        public int Id
        {
            get
            {
                return _id;
            }

            set
            {
                SetProperty(ref _id, value);
            }
        }



        /// <summary>
        /// Init must run before any member touches the service fields, which stay null until then.
        /// Each call creates a fresh Cache.
        /// </summary>
        public void Init(INavigationService navigationService, IEventAggregator ea)
        {


            NavigationService = navigationService;
            EventAggregator = ea;
            FileService = DependencyService.Get<IFileService>();
            AnalyticsService = DependencyService.Get<IAnalyticsService>();
            DataRepositoryService = DependencyService.Get<IDataRepositoryService>();
            Cache = new Cache();

        }

        string _title = "";
        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                SetProperty(ref _title, value);
            }
        }

        bool _showtoolbar = true;
        public bool ShowToolbar
        {
            get
            {
                return _showtoolbar;
            }
            set
            {
                // The setter raises PropertyChanged only when the value actually changes.
                if (_showtoolbar == value)
                    return;
                _showtoolbar = value;
                RaisePropertyChanged("ShowToolbar");
            }
        }

        /// <summary>
        /// UnreadAlertCount and AlertCount are separate properties, and nothing in this class keeps
        /// them in step.
        /// </summary>
        string _unreadalertcount = "";
        public string UnreadAlertCount
        {
            get
            {
                return _unreadalertcount;
            }
            set
            {
                SetProperty(ref _unreadalertcount, value);
            }
        }

        int _alertcount = 0;
        public int AlertCount
        {
            get
            {
                return _alertcount;
            }
            set
            {
                SetProperty(ref _alertcount, value);
            }
        }

        Command _showalertlistCommand;
        public Command ShowAlertListCommand
        {
            // The command is created on first read, and ReturnTrue makes it always executable.
            get { return _showalertlistCommand ?? (_showalertlistCommand = new Command(ShowAlertList, ReturnTrue)); }
        }

        bool ReturnTrue()
        {
            return true;
        }

        bool CanShowSearch()
        {
            return true;

        }

        void ShowAlertList()
        {
        }

        bool CanToggle()
        {
            return true;
        }

        void CallToggle()
        {
            // Publishes ToggleMenuEvent on the aggregator that Init stored.
            EventAggregator.GetEvent<ToggleMenuEvent>().Publish();
        }



        /// <summary>
        /// The default completes at once. ToolkitViewModel awaits it after its own load.
        /// </summary>
        public virtual async Task LoadDataAsync()
        {
        }

        public IEventAggregator EventAggregator;
        public INavigationService NavigationService;
        public IFileService FileService;
        public IAnalyticsService AnalyticsService;
        public Cache Cache;
        public IDataRepositoryService DataRepositoryService;

        public virtual void Unsubscribe()
        {

        }

        public virtual void Subscribe()
        {

        }

        /// <summary>
        /// These public virtuals take NavigationParameters. Calls made through INavigatedAware land
        /// on the explicit implementations below, which take INavigationParameters and do nothing,
        /// so the virtuals run only when called directly.
        /// </summary>
        public virtual void OnNavigatedFrom(NavigationParameters parameters)
        {

        }

        public virtual void OnNavigatedTo(NavigationParameters parameters)
        {

        }

        void INavigatedAware.OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        void INavigatedAware.OnNavigatedTo(INavigationParameters parameters)
        {
        }
    }
}
