/*
 * A Xamarin.Forms page whose constructor only loads its XAML-defined layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace midafen.Views
{
    public partial class AddToolkit : ContentPage
    {
        public AddToolkit()
        {
            InitializeComponent();
        }
    }
}
