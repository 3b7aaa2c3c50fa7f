// MainPage.xaml.cs uses a bare ImageButton with both Xamarin.Forms and midafen.Controls imported;
// this alias makes it mean the app's own icon button.
global using ImageButton = midafen.Controls.ImageButton;
