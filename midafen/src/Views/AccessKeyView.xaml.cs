using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// Passcode prompt; texts and handlers are set by the code that shows it.
    /// </summary>
    public partial class AccessKeyView : ContentView
    {
        public AccessKeyView()
        {
            InitializeComponent();
        }
    }
}
