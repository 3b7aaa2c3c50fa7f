using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// Install/update prompt for a tool; texts and handlers are set by the Toolkit page.
    /// </summary>
    public partial class ToolUpdateView : ContentView
    {
        public ToolUpdateView()
        {
            InitializeComponent();
        }
    }
}
