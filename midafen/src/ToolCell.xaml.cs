/*
 * A grid cell for a tool entry. On first build it loads its XAML and draws the icon image half
 * again as large. Recycling and disappearing add nothing to the base cell's behaviour.
 */
using midafen.Controls;
using midafen.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using FFImageLoading;

namespace midafen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToolCell : FastGridCell
    {
        protected override void InitializeCell()
        {
            InitializeComponent();
            // A Scale of 1.5 draws the icon at 150% of its laid-out size without changing the
            // space the cell reserves for it.
            iconImage.Scale = 1.5;
        }

        protected override void SetupCell (bool isRecycled)
        {
        }    

        protected override void OnDisappearing ()
        {
            base.OnDisappearing ();
        }
    }
}
