/*
 * Offers a single Continue command that pushes a new DownloadToolkit page onto App.Navigation
 * without waiting for the push to finish.
 */
using midafen.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;

using midafen.Models;

namespace midafen.ViewModels
{
    public class LoginPageViewModel : ViewModelBase
    {
        public DelegateCommand ContinueCommand { get; set; }
        public LoginPageViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);
            ContinueCommand = new DelegateCommand(handleContinueCommand);
        }

        private void handleContinueCommand()
        {
            App.Navigation.PushAsync(new DownloadToolkit());
        }
    }
}
