using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// Sign-in prompt for ADAL mode; texts and handlers are set by LoginPage.
    /// </summary>
    public partial class ADALLoginView : ContentView
    {
        public ADALLoginView()
        {
            InitializeComponent();
        }
    }
}
