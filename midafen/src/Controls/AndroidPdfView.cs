/*
 * Declares a Xamarin.Forms view with no drawing of its own. It carries a bindable view model and a
 * source string, and offers a Dispose call that raises DisposeRequested for its subscribers and
 * then forces a garbage collection.
 */
using midafen.ViewModels;
using System;
using Xamarin.Forms;

namespace midafen.Controls
{
    public class AndroidPdfView : View
    {
        public event EventHandler DisposeRequested;

        /// <summary>
        /// The binding is two-way by default and the value starts as null.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            "ViewModel", typeof(ViewModelBase), typeof(AndroidPdfView), null, BindingMode.TwoWay);

        public ViewModelBase ViewModel
        {
            get => (ViewModelBase)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Holds the document path or address as plain text; it defaults to null and binds two-way.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            "Source", typeof(string), typeof(AndroidPdfView), null, BindingMode.TwoWay);

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public void Dispose()
        {
            // Subscribers get the request first, and only then is collection forced; with no
            // subscribers, just the collection runs.
            DisposeRequested?.Invoke(this, EventArgs.Empty);
            GC.Collect();
        }
    }
}
