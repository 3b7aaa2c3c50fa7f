/*
 * Empty Prism bindable view model with no properties, commands or state.
 */
using Prism.Mvvm;

namespace midafen.ViewModels
{
    public class AddToolkitViewModel : BindableBase
    {
        public AddToolkitViewModel()
        {
        }
    }
}
