using Xamarin.Forms;

namespace Cysano.Helpers
{
    /// <summary>
    /// A tool id with its icon.
    /// </summary>
    public class ImageResource
    {
        public int Id { get; set; }
        public ImageSource Source { get; set; }
    }
}
