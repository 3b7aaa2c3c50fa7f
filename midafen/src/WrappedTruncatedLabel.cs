/*
 * Label subclass that adds a bindable int NumberOfLines property, stored through BindableProperty.
 */
using Xamarin.Forms;

namespace midafen
{
    public class WrappedTruncatedLabel : Label
    {
        /// <summary>
        /// Defaults to 0, binds TwoWay, and is registered with Label as its declaring type.
        /// </summary>
        public static readonly BindableProperty NumberOfLinesProperty =
        BindableProperty.Create("NumberOfLines", typeof(int), typeof(Label), 0,
        BindingMode.TwoWay, null, null, null, null, null);

        public int NumberOfLines
        {
            get { return (int)GetValue(NumberOfLinesProperty); }
            set { SetValue(NumberOfLinesProperty, value); }
        }
    }
}
