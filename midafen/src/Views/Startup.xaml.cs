using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// First page of the app: shows the settings package progress while the app starts.
    /// </summary>
    public partial class Startup : ContentPage
    {
        public Startup()
        {
            InitializeComponent();
        }
    }
}
