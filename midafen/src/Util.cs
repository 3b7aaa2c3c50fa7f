/*
 * Holds event arguments for scroll updates and an extension method that runs a menu item's bound
 * command.
 */
using System;
using Xamarin.Forms;

namespace midafen
{
    /// <summary>
    /// Carries two floats set once by the constructor: the scroll change and the current vertical
    /// position.
    /// </summary>
    public class ControlScrollEventArgs : EventArgs
    {
        public float Delta { get; set; }
        public float CurrentY { get; set; }

        public ControlScrollEventArgs(float delta, float currentY)
        {
            this.Delta = delta;
            this.CurrentY = currentY;
        }
    }

    public static class ToolbarItemExtensions
    {
        // Executes the MenuItem's command if it can execute
        public static void Activate(this MenuItem menuItem)
        {
            // A null Command makes the conditional chain yield null, which ?? turns into false, so
            // the item then does nothing.
            if (menuItem.Command?.CanExecute(menuItem.CommandParameter) ?? false)
            {
                menuItem.Command?.Execute(menuItem.CommandParameter);
            }
        }
    }
}
