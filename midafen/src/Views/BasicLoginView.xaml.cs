using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// User name and password form for API login; the handler is set by LoginPage.
    /// </summary>
    public partial class BasicLoginView : ContentView
    {
        public BasicLoginView()
        {
            InitializeComponent();
        }
    }
}
