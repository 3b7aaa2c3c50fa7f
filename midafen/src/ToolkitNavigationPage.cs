/*
 * A navigation page whose page-taking constructor sets the bar text to white; the empty
 * constructor keeps the default bar colours.
 */
using Xamarin.Forms;

namespace midafen
{
    public class ToolkitNavigationPage : NavigationPage
    {
        public ToolkitNavigationPage()
        {
        }

        public ToolkitNavigationPage(Page page) : base(page)
        {
            BarTextColor = Color.White;
        }
    }
}
