using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Editor with a placeholder (Xamarin.Forms 5 Editor has one); the placeholder is never written
    /// into Text.
    /// </summary>
    public class PlaceholderEditor : Editor
    {
    }
}
