/*
 * Builds the row view in code, with each child binding a property of the row's binding context by
 * name. Visibility of the tick, lock, update badge and install widgets follows boolean or numeric
 * properties. Two private converters turn UpdateCount into a visibility flag and Progress into a
 * bar value between 0 and 1. The three install widgets share the Installing flag, so they appear
 * and hide together.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Row of the toolkit download list (ToolkitDownloadCellModel): title, size, installed tick,
    /// lock, update count and the download progress while installing.
    /// </summary>
    public class DownloadToolkitCell : ViewCell
    {
        public DownloadToolkitCell()
        {
            // FillAndExpand on the title pushes the badge and marks to the right end of the row.
            var title = new Label { FontAttributes = FontAttributes.Bold, TextColor = Color.Black, HorizontalOptions = LayoutOptions.FillAndExpand };
            title.SetBinding(Label.TextProperty, "Title");

            var size = new Label { TextColor = Color.Gray, FontSize = 12 };
            size.SetBinding(Label.TextProperty, "Size");

            var tick = new Image { Source = "tick.png", WidthRequest = 20, HeightRequest = 20 };
            tick.SetBinding(VisualElement.IsVisibleProperty, "Installed");
            var installed = new Label { Text = "installed", TextColor = Color.Green, FontSize = 12 };
            installed.SetBinding(VisualElement.IsVisibleProperty, "Installed");

            var lockimage = new Image { Source = "lock.png", WidthRequest = 20, HeightRequest = 20 };
            lockimage.SetBinding(VisualElement.IsVisibleProperty, "IsLocked");
            var locked = new Label { Text = "locked", TextColor = Color.Gray, FontSize = 12 };
            locked.SetBinding(VisualElement.IsVisibleProperty, "IsLocked");

            var updates = new Label { TextColor = Color.White, BackgroundColor = Color.Red, FontSize = 12, Padding = new Thickness(6, 0) };
            // With UpdateCount 3 the badge reads "3 updates"; the next binding shows it only when
            // the count is above zero.
            updates.SetBinding(Label.TextProperty, new Binding("UpdateCount", stringFormat: "{0} updates"));
            updates.SetBinding(VisualElement.IsVisibleProperty, new Binding("UpdateCount", converter: new PositiveConverter()));

            var installing = new Label { Text = "installing", TextColor = Color.Gray, FontSize = 12 };
            installing.SetBinding(VisualElement.IsVisibleProperty, "Installing");
            var percent = new Label { TextColor = Color.Gray, FontSize = 12 };
            // P0 formats the fraction as a whole percentage, so Progress 0.42 shows as 42 percent;
            // the label is visible only while Installing.
            percent.SetBinding(Label.TextProperty, new Binding("Progress", stringFormat: "{0:P0}"));
            percent.SetBinding(VisualElement.IsVisibleProperty, "Installing");

            var progress = new ProgressBar { HorizontalOptions = LayoutOptions.FillAndExpand };
            // The converter keeps the bar within 0 to 1, whatever Progress holds.
            progress.SetBinding(ProgressBar.ProgressProperty, new Binding("Progress", converter: new ProgressConverter()));
            progress.SetBinding(ProgressBar.ProgressColorProperty, "MainColor");
            progress.SetBinding(VisualElement.IsVisibleProperty, "Installing");

            // Three stacked rows: the title with its marks, then size with install state, then the
            // progress bar.
            View = new StackLayout
            {
                Padding = new Thickness(15, 8),
                Spacing = 4,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { title, updates, lockimage, locked, tick, installed }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { size, installing, percent }
                    },
                    progress
                }
            };
        }

        /// <summary>
        /// True for a number above zero.
        /// </summary>
        class PositiveConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    // Invariant culture makes a string such as "2.5" parse the same in every
                    // locale; a null value converts to 0 and so gives false.
                    return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) > 0;
                }
                catch (Exception)
                {
                    // Values that cannot be read as a number hide the badge instead of failing the
                    // binding.
                    return false;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Bindings through this converter are one-way; writing back is not supported.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Progress -1 means idle; the bar shows 0 for it.
        /// </summary>
        class ProgressConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    double p = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // Clamps to the bar's range: -1 gives 0, 0.4 stays 0.4, 1.7 gives 1.
                    return p < 0 ? 0d : Math.Min(p, 1d);
                }
                catch (Exception)
                {
                    // Unreadable values show an empty bar.
                    return 0d;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
