/*
 * Converts a bound value to a Color: null or empty text gives the default color, "Accent" gives
 * the accent color, and any other text goes to Color.FromHex. Converting back always returns null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace midafen
{
    public class StringToColorConverter : IValueConverter
    {
        #region IValueConverter implementation
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value?.ToString() ?? "")
            {
                case "":
                    return Color.Default;
                case "Accent":
                    return Color.Accent;
                default:
                    return Color.FromHex(value.ToString());
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
