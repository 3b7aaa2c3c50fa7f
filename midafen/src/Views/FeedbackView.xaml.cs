using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// Contact form bound to a FeedbackViewModel; send is bound here, cancel and close are wired
    /// by the code that shows it.
    /// </summary>
    public partial class FeedbackView : ContentView
    {
        public FeedbackView()
        {
            InitializeComponent();
        }
    }
}
