using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Pull-to-refresh around one view (Xamarin.Forms RefreshView). IsRefreshing flows from the view
    /// model to the view only: the view models skip a reload while their IsRefreshing is true, so a
    /// pull must not write it back before the command runs.
    /// </summary>
    public class PullToRefreshLayout : RefreshView
    {
        public static new readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(
            "IsRefreshing", typeof(bool), typeof(PullToRefreshLayout), false, BindingMode.OneWay,
            propertyChanged: (b, o, n) => ((PullToRefreshLayout)b).SetBaseRefreshing((bool)n));

        public new bool IsRefreshing
        {
            get => (bool)GetValue(IsRefreshingProperty);
            set => SetValue(IsRefreshingProperty, value);
        }

        public static readonly BindableProperty RefreshCommandProperty = RefreshView.CommandProperty;

        public ICommand RefreshCommand
        {
            get => Command;
            set => Command = value;
        }

        public bool IsPullToRefreshEnabled
        {
            get => IsEnabled;
            set => IsEnabled = value;
        }

        public PullToRefreshLayout()
        {
            // After a pull has run the command, the spinner follows the view model's state again.
            Refreshing += (sender, e) => Device.BeginInvokeOnMainThread(() => SetBaseRefreshing(IsRefreshing));
        }

        void SetBaseRefreshing(bool value)
        {
            SetValue(RefreshView.IsRefreshingProperty, value);
        }
    }
}
