/*
 * Wraps an image in a ContentView whose tap recognizer first checks IsEnabled. It then raises
 * ClickedEvent with a null value and runs Command if CanExecute allows. Source is copied into the
 * image on every change.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Icon button: an image that raises ClickedEvent and runs Command when tapped. Not
    /// Xamarin.Forms' ImageButton.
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

        readonly Image _image;

        public ImageButton()
        {
            _image = new Image { Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            Content = _image;
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnTapped) });
        }

        void OnTapped()
        {
            // A disabled button ignores taps entirely: no event and no command.
            if (!IsEnabled)
            {
                return;
            }
            // The event fires even when Command is null or refuses to run.
            ClickedEvent?.Invoke(this, new EventArgs<object>(null));
            var command = Command;
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}
