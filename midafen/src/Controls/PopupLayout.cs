/*
 * Shows a pop-up by filling a shared container with a translucent full-size backdrop and then the
 * content, and dismisses it by clearing the container's children and hiding it. All state lives in
 * the container's children and visibility, so any instance wrapping the same container sees and
 * replaces the same pop-up.
 */
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Shows one pop-up at a time in a shared RelativeLayout. Callers make a new instance per call,
    /// so whether a pop-up is showing is read from the container, not kept here.
    /// </summary>
    public class PopupLayout
    {
        readonly RelativeLayout _container;

        /// <summary>
        /// Half-transparent black; it is read when ShowPopup builds the backdrop, so a change
        /// applies only to later calls.
        /// </summary>
        public Color BackgroundColor { get; set; } = Color.FromRgba(0, 0, 0, 0.5);

        public PopupLayout(RelativeLayout container)
        {
            _container = container;
        }

        /// <summary>
        /// False after DismissPopup, since that both clears the children and hides the container.
        /// </summary>
        public bool IsPopupActive => _container != null && _container.IsVisible && _container.Children.Count > 0;

        /// <summary>
        /// With fill the content covers the container; otherwise it is centred at its
        /// WidthRequest and HeightRequest.
        /// </summary>
        public void ShowPopup(View content, bool fill)
        {
            // With either one null, nothing changes and any pop-up already showing stays.
            if (_container == null || content == null)
            {
                return;
            }

            // Clearing first removes the previous backdrop and content, which keeps it to one
            // pop-up.
            _container.Children.Clear();

            var backdrop = new BoxView { Color = BackgroundColor };
            _container.Children.Add(backdrop,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent(parent => parent.Width),
                Constraint.RelativeToParent(parent => parent.Height));

            if (fill)
            {
                _container.Children.Add(content,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent(parent => parent.Width),
                    Constraint.RelativeToParent(parent => parent.Height));
            }
            else
            {
                // Constraints are re-run on each layout, so the centring follows resizes. Example:
                // a 400x800 container with no size requests gives 320x400 at x 40, y 200.
                _container.Children.Add(content,
                    Constraint.RelativeToParent(parent => (parent.Width - Width(content, parent)) / 2),
                    Constraint.RelativeToParent(parent => (parent.Height - Height(content, parent)) / 2),
                    Constraint.RelativeToParent(parent => Width(content, parent)),
                    Constraint.RelativeToParent(parent => Height(content, parent)));
            }

            _container.IsVisible = true;
            _container.RaiseChild(content);
        }

        public void DismissPopup()
        {
            if (_container == null)
            {
                return;
            }
            _container.Children.Clear();
            _container.IsVisible = false;
        }

        static double Width(View content, RelativeLayout parent)
        {
            // A WidthRequest of zero or less, including the unset -1, falls back to 80% of the
            // container width.
            return content.WidthRequest > 0 ? content.WidthRequest : parent.Width * 0.8;
        }

        static double Height(View content, RelativeLayout parent)
        {
            // Likewise falls back to half the container height.
            return content.HeightRequest > 0 ? content.HeightRequest : parent.Height * 0.5;
        }
    }
}
