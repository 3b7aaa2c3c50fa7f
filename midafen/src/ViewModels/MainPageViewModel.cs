/*
 * Holds the grouped menu items for the main page and reloads them from DataRepositoryService.
 * Three handlers trigger the reload, for FeedUpdatedEvent, UpdatePinEvent and UpdateMenuEvent, and
 * each does the same work. The commands toggle the menu through App.mainPage or pop the current
 * page. The constructor also stores its navigation service in the static App.navigationService.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System;
using HtmlAgilityPack;
using Branch.Forms.Plugin.Abstractions;
using Plugin.Connectivity;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

using midafen.Models;
using midafen.Views;
#region Events
using midafen.Events;
#endregion

namespace midafen.ViewModels
{
    public class MainPageViewModel : ViewModelBase
    {
        #region Public properties
        /// <summary>
        /// A plain auto-property with no change notification; each event handler resets it to false
        /// before reloading.
        /// </summary>
        public bool IsMenuLoading { get; set; }

        bool _isstartingup = false;

        public bool IsStartingUp
        {
            get => _isstartingup;
            set => SetProperty(ref _isstartingup, value);
        }
        ObservableCollection<GroupedMenuListItem> _menuitems = new ObservableCollection<GroupedMenuListItem>();
        public ObservableCollection<GroupedMenuListItem> MenuItems
        {
            get => _menuitems;
            set => SetProperty(ref _menuitems, value);
        }

        #endregion

        #region Commands
        /// <summary>
        /// The command to toggle the menu
        /// </summary>
        public DelegateCommand MenuToggleCommand { get; set; }

        /// <summary>
        /// The command to show the DownloadToolkit View
        /// </summary>
        public DelegateCommand AddCommand { get; set; }
        #endregion

        #region Private properties
        public DelegateCommand NavigateCommand { get; private set; }

        #endregion



        #region Constructor
        public MainPageViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);

            EventAggregator.GetEvent<UpdatePinEvent>().Subscribe(handleUpdatePinEvent);
            App.eventAggregator.GetEvent<FeedUpdatedEvent>().Subscribe(handleFeedupdated);
            App.eventAggregator.GetEvent<UpdateMenuEvent>().Subscribe(handleUpdateMenuEvent);

            MenuToggleCommand = new DelegateCommand(MenuToggle);
            AddCommand = new DelegateCommand(AddCommandExecute);
            NavigateCommand = new DelegateCommand(Navigate, CanNavigate);

            // Makes this page's navigation service available app-wide through a static field.
            App.navigationService = navigationService;

        }

        private void AddCommandExecute()
        {
            // Pops the top page of App.Navigation without animation and does not wait for the pop
            // to finish.
            App.Navigation.PopAsync(false);
        }

        private void MenuToggle()
        {

            // Delegates the toggle to the main page instance held in App.mainPage.
            App.mainPage.dotoggle();

        }

        private bool CanNavigate()
        {
            return true;
        }

        private void Navigate()
        {
        }
        #endregion

        #region Event handler methods

        /// <summary>
        /// Refresh data after feed was updated
        /// </summary>
        private void handleFeedupdated()
        {
            IsMenuLoading = false;
            // RunSync blocks the publisher until the menu has been reloaded, so subscribers after
            // this one see the new items.
            AsyncHelpers.RunSync(() => LoadMenuDataAsync());
        }

        /// <summary>
        /// Refresh data after Pin/Favorite was inserted/removed
        /// </summary>
        /// <param name="p"></param>
        private void handleUpdatePinEvent(UpdatePin p)
        {
            IsMenuLoading = false;
            AsyncHelpers.RunSync(() => LoadMenuDataAsync());
        }

        /// <summary>
        /// Refresh data after Pin/Favorite was inserted/removed
        /// </summary>
        private void handleUpdateMenuEvent()
        {
            IsMenuLoading = false;
            AsyncHelpers.RunSync(() => LoadMenuDataAsync());
        }
        #endregion


        #region functions
        /// <summary>
        /// Load data in menu
        /// </summary>
        /// <returns>Task</returns>
        public async Task LoadMenuDataAsync()
        {
            // Replaces the whole collection, and SetProperty raises a change so bindings pick up
            // the new instance.
            MenuItems = await DataRepositoryService.GetMenuDataAsync();
        }
        #endregion
    }
}
