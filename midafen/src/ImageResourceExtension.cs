/*
 * Turns the XAML Source text into an image loaded from an embedded resource of the assembly that
 * defines this extension; a null Source yields null.
 */
using System;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace midafen
{
    /// <summary>
    /// Source names an embedded resource of this assembly.
    /// </summary>
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                return null;
            }
            // Lookup uses this class's assembly, so Source must be a full resource name embedded
            // there.
            return ImageSource.FromResource(Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
    }
}
