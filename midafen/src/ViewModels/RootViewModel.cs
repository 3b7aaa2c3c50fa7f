/*
 * A minimal view model that only passes the injected navigation service and event aggregator to
 * the base Init, adding no state or commands.
 */
using FFImageLoading;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using midafen.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

namespace midafen.ViewModels
{
    public class RootViewModel : ViewModelBase
    {
        public RootViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);
        }
    }
}
