using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Icon button: an image, with an optional text beside it, that raises ClickedEvent and runs
    /// Command when tapped. Not Xamarin.Forms' ImageButton.
    /// </summary>
    public class ImageButton : ContentView
    {
        public event EventHandler<EventArgs<object>> ClickedEvent;

        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            "Source", typeof(ImageSource), typeof(ImageButton), null,
            propertyChanged: (b, o, n) => ((ImageButton)b)._image.Source = (ImageSource)n);

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>
        /// Tint colour of the icon; kept for callers, the icon is drawn as it is.
        /// </summary>
        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create(
            "Foreground", typeof(Color), typeof(ImageButton), Color.Default);

        public Color Foreground
        {
            get => (Color)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            "Command", typeof(ICommand), typeof(ImageButton), null);

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            "CommandParameter", typeof(object), typeof(ImageButton), null);

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Optional text shown beside the icon, so the button can be read and tapped by its text.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            "Text", typeof(string), typeof(ImageButton), null,
            propertyChanged: (b, o, n) =>
            {
                var button = (ImageButton)b;
                button._label.Text = (string)n;
                button._label.IsVisible = !string.IsNullOrEmpty((string)n);
            });

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        readonly Image _image;
        readonly Label _label;

        public ImageButton()
        {
            _image = new Image { Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            _label = new Label { IsVisible = false, VerticalOptions = LayoutOptions.Center, TextColor = Color.White };
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 2,
                Children = { _image, _label }
            };
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnTapped) });
        }

        void OnTapped()
        {
            if (!IsEnabled)
            {
                return;
            }
            ClickedEvent?.Invoke(this, new EventArgs<object>(CommandParameter));
            var command = Command;
            if (command != null && command.CanExecute(CommandParameter))
            {
                command.Execute(CommandParameter);
            }
        }
    }
}
