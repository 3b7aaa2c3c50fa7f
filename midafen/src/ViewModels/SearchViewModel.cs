/*
 * Runs a live search as the user types. Setting SearchText stores the value and then runs
 * LoadDataAsync to completion before the setter returns. LoadDataAsync fills Items from the
 * repository for the current toolkit, and CloseCommand publishes ClosePopupEvent so the popup can
 * be closed.
 */
using System;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using midafen.ViewModels;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using Cysano.Helpers;

namespace midafen.ViewModels
{
    public class SearchViewModel : ViewModelBase
    {
        string _title = "Search";
        string _searchtext = "";
        public string SearchText
        {
            get
            {
                return _searchtext;
            }
            set
            {
                SetProperty(ref _searchtext, value);
                // This call blocks until the search finishes, so Items already reflect the new
                // text when the setter returns.
                AsyncHelpers.RunSync(() => LoadDataAsync());
                
            }
        }

        public DelegateCommand CloseCommand
        {
            get; set;
        }

        ObservableCollection<SearchResultItem> _items = new ObservableCollection<SearchResultItem>(); 
        public ObservableCollection<SearchResultItem> Items
        {
            get { return _items; }
            set {
                SetProperty(ref _items, value);
                RaisePropertyChanged("Items");
            }
        }

        public SearchViewModel(INavigationService navigationService, IEventAggregator ea) : base()
        {
            Init(navigationService, ea);

            CloseCommand = new DelegateCommand(Close);
            Title = "Search";
        }

        void Close()
        {
            EventAggregator.GetEvent<ClosePopupEvent>().Publish();
        }

        public async Task LoadDataAsync()
        {
            // Only text longer than two characters is searched. For example, "ab" (length 2)
            // clears the list and "abc" queries the repository.
            if (SearchText.Length > 2)
            {
                var results = await DependencyService.Get<IDataRepositoryService>().SearchAsync(SearchText, App.ToolkitId);

                // The list is cleared after the await, so the previous results stay visible while
                // the query runs and are then replaced in full.
                Items.Clear();
                foreach (SearchResultItem item in results)
                {
                    Items.Add(item);
                }
            }
            else
            {
                Items.Clear();
            }
        }
    }
}
