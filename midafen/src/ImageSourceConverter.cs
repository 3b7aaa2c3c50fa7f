/*
 * A Xamarin.Forms value converter that ignores its value, target type, parameter and culture and
 * always returns the file image "tick.png" in both directions.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace midafen
{
    public class ImageSourceConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
        {
            return ImageSource.FromFile("tick.png");
        }

        public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
        {
            return ImageSource.FromFile("tick.png");
        }
    }
}
