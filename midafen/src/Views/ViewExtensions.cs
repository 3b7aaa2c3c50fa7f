/*
 * Finds the nearest Page above an element by walking its Parent chain, returning null for a null
 * element or when no ancestor is a Page.
 */
using Xamarin.Forms;

namespace midafen.Views
{
    public static class ViewExtensions
    {
        public static Page GetParentPage(this VisualElement element)
        {
            if (element != null)
            {
                // The walk starts at Parent, so a Page passed in yields its own enclosing page,
                // not itself.
                for (Element parent = element.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent is Page)
                    {
                        return parent as Page;
                    }
                }
            }
            return null;
        }


    }
}
