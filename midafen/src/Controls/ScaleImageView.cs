/*
 * When Source changes, turns that web-root relative path into a file path for the image, using the
 * platform IFileService to find the web root.
 */
using System.IO;
using midafen.ViewModels;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Shows an image file of the web root; Source is web-root relative, e.g. "/media/a.png".
    /// </summary>
    public class ScaleImageView : ContentView
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            "Source", typeof(string), typeof(ScaleImageView), null,
            propertyChanged: (b, o, n) => ((ScaleImageView)b).UpdateSource());

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            "ViewModel", typeof(ViewModelBase), typeof(ScaleImageView), null);

        public ViewModelBase ViewModel
        {
            get => (ViewModelBase)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        readonly Image _image;

        public ScaleImageView()
        {
            _image = new Image { Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            BackgroundColor = Color.White;
            Content = _image;
        }

        void UpdateSource()
        {
            string source = Source;
            if (string.IsNullOrEmpty(source))
            {
                // An empty or null Source clears the image.
                _image.Source = null;
                return;
            }
            // With no IFileService registered the root is empty and the path stays relative.
            string webroot = DependencyService.Get<IFileService>()?.GetWebRoot() ?? "";
            // The leading slash is removed because Path.Combine drops the first part when the
            // second is rooted: webroot "/data/www" with "/media/a.png" gives
            // "/data/www/media/a.png".
            string path = Path.Combine(webroot, source.TrimStart('/'));
            _image.Source = ImageSource.FromFile(path);
        }
    }
}
