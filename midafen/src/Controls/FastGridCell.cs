using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Cell hosted by GridView: the grid calls PrepareCell, which builds the cell's view once
    /// (InitializeCell) and then fills it (SetupCell).
    /// </summary>
    public abstract class FastGridCell : ViewCell
    {
        public bool IsInitialized { get; private set; }

        public Size CellSize { get; private set; }

        public void PrepareCell(Size cellSize)
        {
            CellSize = cellSize;
            if (!IsInitialized)
            {
                InitializeCell();
                IsInitialized = true;
                if (BindingContext != null)
                {
                    SetupCell(false);
                }
            }
        }

        protected abstract void InitializeCell();

        protected abstract void SetupCell(bool isRecycled);

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (IsInitialized)
            {
                SetupCell(true);
            }
        }
    }
}
