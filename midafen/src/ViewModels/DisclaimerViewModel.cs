/*
 * View model for a disclaimer page, holding a Disclaimer model and its HTML text; HtmlString can
 * only be set from within the assembly.
 */
using midafen.Models;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

namespace midafen.ViewModels
{
    public class DisclaimerViewModel : ViewModelBase
    {
        public DisclaimerViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);

        }

        public Disclaimer Disclaimer { get; set; }
        public string HtmlString { get; internal set; }
    }
}
