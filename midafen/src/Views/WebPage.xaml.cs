/*
 * Xamarin.Forms page that loads its XAML layout, then overrides any background with blue.
 */
using Xamarin.Forms;

namespace midafen.Views
{
    public partial class WebPage : BasePage
    {
        public WebPage() : base()
        {
            InitializeComponent();
            BackgroundColor = Color.Blue;
        }
    }
}
