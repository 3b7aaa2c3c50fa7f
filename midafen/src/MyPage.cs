/*
 * A content page whose only content, built in the constructor, is a stack layout holding one fixed
 * label.
 */
using Xamarin.Forms;

namespace midafen
{
    public class MyPage : ContentPage
    {

        public MyPage()
        {


            StackLayout stackLayout = new StackLayout();
            stackLayout.Children.Add(new Label { Text = "Hello ContentPage" });
            Content = stackLayout;
        }


    }
}
