using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// ListView whose ItemSelected hands over the item itself (and clears the selection, so the same
    /// row can be tapped again), with a "Delete" context action that raises DeleteItem.
    /// </summary>
    public class ToolkitListView : ListView
    {
        public new event EventHandler<EventArgs<object>> ItemSelected;
        public event EventHandler<EventArgs<object>> DeleteItem;

        public ToolkitListView() : base(ListViewCachingStrategy.RetainElement)
        {
            base.ItemSelected += OnBaseItemSelected;
        }

        void OnBaseItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }
            ItemSelected?.Invoke(this, new EventArgs<object>(e.SelectedItem));
            SelectedItem = null;
        }

        protected override void SetupContent(Cell content, int index)
        {
            base.SetupContent(content, index);
            // A group header's item is the group itself.
            if (content == null || (IsGroupingEnabled && content.BindingContext is IEnumerable && !(content.BindingContext is string)))
            {
                return;
            }
            AddContextActions(content);
        }

        /// <summary>
        /// Adds the cell's context actions once; the actions read the cell's item when they run.
        /// </summary>
        protected virtual void AddContextActions(Cell cell)
        {
            if (cell.ContextActions.Any(m => m.Text == "Delete"))
            {
                return;
            }
            var delete = new MenuItem { Text = "Delete", IsDestructive = true, AutomationId = "Delete" };
            delete.Clicked += (sender, e) => RaiseDeleteItem(cell.BindingContext);
            cell.ContextActions.Add(delete);
        }

        protected void RaiseDeleteItem(object item)
        {
            if (item != null)
            {
                DeleteItem?.Invoke(this, new EventArgs<object>(item));
            }
        }
    }
}
