using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// Search pop-up content; BasePage looks its parts up by name and sets a SearchViewModel.
    /// </summary>
    public partial class SearchView : ContentView
    {
        public SearchView()
        {
            InitializeComponent();
        }

        public void SetFocus()
        {
            searchbox.Focus();
        }

        public void SetUnFocus()
        {
            searchbox.Unfocus();
        }
    }
}
