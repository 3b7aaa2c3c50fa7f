/*
 * Configures a grouped list with uneven rows and a private cell type, and adds delete actions to
 * cells in the pin section. Each action raises an event carrying the cell's current binding
 * context, and the event's subscribers do the deleting. The cell fills its labels in
 * OnBindingContextChanged, because its badge and kind text depend on the section the item belongs
 * to.
 */
using System;
using System.Linq;
using midafen.Models;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// The side menu: grouped MenuListItems (toolkits, settings pages, pins/notes) with their own
    /// template; pin items get "Delete pin" / "Delete note" actions by their type.
    /// </summary>
    public class MenuListView : ToolkitListView
    {
        public event EventHandler<EventArgs<object>> DeletePinEvent;
        public event EventHandler<EventArgs<object>> DeleteNoteEvent;

        public MenuListView()
        {
            IsGroupingEnabled = true;
            // Group headers show each group's Title.
            GroupDisplayBinding = new Binding("Title");
            HasUnevenRows = true;
            ItemTemplate = new DataTemplate(() => new MenuListCell());
        }

        protected override void AddContextActions(Cell cell)
        {
            var item = cell.BindingContext as MenuListItem;
            // The Count check keeps a reused cell from gaining a second set of actions when it is
            // bound again.
            if (item == null || item.Section != Section.Pin.ToString() || cell.ContextActions.Count > 0)
            {
                return;
            }
            // Type "Both" passes both checks and gets two actions.
            if (item.type == "Pin" || item.type == "Both")
            {
                var deletepin = new MenuItem { Text = "Delete pin", IsDestructive = true, AutomationId = "DeletePin" };
                // BindingContext is read at click time, so the event reports the item the cell
                // shows at that moment.
                deletepin.Clicked += (sender, e) => DeletePinEvent?.Invoke(this, new EventArgs<object>(cell.BindingContext));
                cell.ContextActions.Add(deletepin);
            }
            if (item.type == "Note" || item.type == "Both")
            {
                var deletenote = new MenuItem { Text = "Delete note", IsDestructive = true, AutomationId = "DeleteNote" };
                deletenote.Clicked += (sender, e) => DeleteNoteEvent?.Invoke(this, new EventArgs<object>(cell.BindingContext));
                cell.ContextActions.Add(deletenote);
            }
        }

        class MenuListCell : ViewCell
        {
            readonly Label _name;
            readonly Label _kind;
            readonly Label _count;
            readonly StackLayout _layout;

            public MenuListCell()
            {
                _name = new Label { TextColor = Color.White, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
                _name.SetBinding(Label.TextProperty, "Name");
                _kind = new Label { TextColor = Color.LightGray, FontSize = 12, VerticalOptions = LayoutOptions.Center };
                _count = new Label { TextColor = Color.White, BackgroundColor = Color.Red, FontSize = 12, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(6, 0) };
                _layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(15, 10),
                    Children = { _name, _kind, _count }
                };
                View = _layout;
            }

            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                var item = BindingContext as MenuListItem;
                if (item == null)
                {
                    return;
                }
                // The AutomationId comes from the first item that has one and is then kept.
                if (string.IsNullOrEmpty(_layout.AutomationId) && !string.IsNullOrEmpty(item.CellAutomationId))
                {
                    _layout.AutomationId = item.CellAutomationId;
                }
                bool istoolkit = item.Section == Section.Toolkit.ToString();
                // Text is set even when hidden; with count 2 in the toolkit section the badge
                // reads "2 updates".
                _count.Text = $"{item.count} updates";
                _count.IsVisible = istoolkit && item.count > 0;
                bool ispin = item.Section == Section.Pin.ToString();
                _kind.Text = ispin ? item.type : "";
                // The kind label shows only in the pin section, and only when the item has a type.
                _kind.IsVisible = ispin && !string.IsNullOrEmpty(item.type);
            }
        }
    }
}
