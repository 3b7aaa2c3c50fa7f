/*
 * Backs the side menu with a grouped item list, a busy flag and commands that toggle the menu or
 * pop the current page. On FeedUpdatedEvent it reloads through the inherited LoadDataAsync.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Prism.Events;


using Prism.Navigation;
using Prism.Commands;
using midafen.Models;

namespace midafen.ViewModels
{
    public class MenuViewModel : ViewModelBase
    {
        private ObservableCollection<GroupedMenuListItem> _items = new ObservableCollection<GroupedMenuListItem>();
        public ObservableCollection<GroupedMenuListItem> Items
        {
            get => _items;
            // Raises a change on every assignment, even when the same instance is set again.
            set
            {
                _items = value;
                RaisePropertyChanged(nameof(Items));
            }
        }

        /// <summary>
        /// Starts true. The IsBusy setter raises a change only when the value actually differs.
        /// </summary>
        private bool isBusy = true;
        public bool IsLoading { get; set; }
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy == value)
                {
                    return;
                }
                isBusy = value;
                RaisePropertyChanged(nameof(IsBusy));
            }
        }

        private static readonly object obj = new object();

        #region commands
        /// <summary>
        /// The command to toggle the menu
        /// </summary>
        public DelegateCommand MenuToggleCommand { get; set; }
        /// <summary>
        /// The command to show the DownloadToolkit View
        /// </summary>
        public DelegateCommand AddCommand { get; set; }

        /// <summary>
        /// The command to reload the page
        /// </summary>
        public DelegateCommand ReloadCommand { get; set; }
        #endregion

        public MenuViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);

            // The menu page is shown without a back button.
            HasBackButton = false;

            IsLoading = false;


            App.eventAggregator.GetEvent<FeedUpdatedEvent>().Subscribe(handleFeedupdated);

            MenuToggleCommand = new DelegateCommand(MenuToggle);
            AddCommand = new DelegateCommand(ShowDownloadView);

        }

        private void ShowDownloadView()
        {
            // Pops the top page of App.Navigation without animation.
            App.Navigation.PopAsync(false);
        }

        private void MenuToggle()
        {


            App.mainPage.dotoggle();

        }


        #region Event handler methods
        /// <summary>
        /// Refresh data after feed was updated
        /// </summary>
        private void handleFeedupdated()
        {
            FileService.ConsoleWrite("MenuViewModel: handleFeedupdated");
            // Blocks the publishing thread until the inherited LoadDataAsync completes.
            AsyncHelpers.RunSync(async () => await LoadDataAsync());
        }
        #endregion
    }
}
