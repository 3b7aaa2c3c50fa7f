/*
 * Draws a tappable round button from a Grid that stacks a BoxView circle, an icon and a badge in
 * one cell. Bindable properties push their new values straight into those children. Foreground and
 * Enable both go through UpdateColor, which picks the circle colour and dims the whole view. Only
 * the view's own tap recognizer handles input, and it runs Command when CanExecute allows.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Floating round action button: a circle in the Foreground colour with an icon, a small badge
    /// when HasInfo, and Command run on tap. Enable only dims the button (the pin button is bound to
    /// Unpinned and must still unpin when tapped).
    /// </summary>
    public class FAB : ContentView
    {
        /// <summary>
        /// Setting Source copies the value into the icon image at once.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            "Source", typeof(ImageSource), typeof(FAB), null,
            propertyChanged: (b, o, n) => ((FAB)b)._image.Source = (ImageSource)n);

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>
        /// Circle colour as a hex string, e.g. "#91C4F2". Empty uses App.FABColor.
        /// </summary>
        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create(
            "Foreground", typeof(string), typeof(FAB), null,
            propertyChanged: (b, o, n) => ((FAB)b).UpdateColor());

        public string Foreground
        {
            get => (string)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public static readonly BindableProperty EnableProperty = BindableProperty.Create(
            "Enable", typeof(bool), typeof(FAB), true,
            propertyChanged: (b, o, n) => ((FAB)b).UpdateColor());

        public bool Enable
        {
            get => (bool)GetValue(EnableProperty);
            set => SetValue(EnableProperty, value);
        }

        public static readonly BindableProperty HasInfoProperty = BindableProperty.Create(
            "HasInfo", typeof(bool), typeof(FAB), false,
            propertyChanged: (b, o, n) => ((FAB)b)._badge.IsVisible = (bool)n);

        public bool HasInfo
        {
            get => (bool)GetValue(HasInfoProperty);
            set => SetValue(HasInfoProperty, value);
        }

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            "Command", typeof(ICommand), typeof(FAB), null);

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        readonly BoxView _circle;
        readonly Image _image;
        readonly BoxView _badge;

        public FAB()
        {
            // The radius of 20 holds only until the first layout; OnSizeAllocated replaces it.
            _circle = new BoxView { CornerRadius = 20, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
            // InputTransparent on the icon and badge lets taps on them reach the view's own
            // recognizer.
            _image = new Image { Aspect = Aspect.AspectFit, Margin = 8, InputTransparent = true };
            _badge = new BoxView { Color = Color.Red, CornerRadius = 5, WidthRequest = 10, HeightRequest = 10, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start, IsVisible = false, InputTransparent = true };

            var grid = new Grid { Padding = 0 };
            grid.Children.Add(_circle);
            grid.Children.Add(_image);
            grid.Children.Add(_badge);
            Content = grid;

            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnTapped) });
            // Called here so the circle has a colour and opacity before any property is set.
            UpdateColor();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Sizes of zero, as before layout, leave the radius unchanged.
            if (width > 0 && height > 0)
            {
                // Half the shorter side makes the box round: 56 by 56 gives a radius of 28, and 60
                // by 40 gives 20.
                _circle.CornerRadius = Math.Min(width, height) / 2;
            }
        }

        void UpdateColor()
        {
            Color color = App.FABColor;
            if (!string.IsNullOrEmpty(Foreground))
            {
                // A string the parser rejects with an exception leaves App.FABColor in place.
                try
                {
                    color = Color.FromHex(Foreground);
                }
                catch (Exception)
                {
                }
            }
            _circle.Color = color;
            Opacity = Enable ? 1 : 0.5;
        }

        void OnTapped()
        {
            // Command is read once, so the CanExecute check and the Execute call use the same
            // instance; Enable is not consulted here.
            var command = Command;
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}
