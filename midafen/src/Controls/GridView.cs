/*
 * Lays items out as fixed-size tiles in a wrapping FlexLayout inside a vertical ScrollView.
 * Setting ItemsSource subscribes to its change notifications and rebuilds every tile. Any later
 * change rebuilds all tiles again on the main thread. Each tile is a white ContentView wrapper
 * that holds the template's view, takes its size from ItemWidth and ItemHeight, and carries its
 * own tap recognizer that reports the item.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// Scrolling grid of cells made from ItemTemplate (a ViewCell, e.g. ToolCell), wrapped into
    /// rows at ItemWidth x ItemHeight; a tap raises ItemSelected with the item.
    /// </summary>
    public class GridView : ContentView
    {
        public event EventHandler<GridEventArgs<object>> ItemSelected;

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            "ItemsSource", typeof(IEnumerable), typeof(GridView), null,
            propertyChanged: (b, o, n) => ((GridView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly BindableProperty ItemWidthProperty = BindableProperty.Create(
            "ItemWidth", typeof(double), typeof(GridView), 100d,
            propertyChanged: (b, o, n) => ((GridView)b).UpdateSizes());

        public double ItemWidth
        {
            get => (double)GetValue(ItemWidthProperty);
            set => SetValue(ItemWidthProperty, value);
        }

        public static readonly BindableProperty ItemHeightProperty = BindableProperty.Create(
            "ItemHeight", typeof(double), typeof(GridView), 100d,
            propertyChanged: (b, o, n) => ((GridView)b).UpdateSizes());

        public double ItemHeight
        {
            get => (double)GetValue(ItemHeightProperty);
            set => SetValue(ItemHeightProperty, value);
        }

        /// <summary>
        /// ItemTemplate, RowSpacing and ColumnSpacing are plain properties, so changes to them
        /// reach only tiles built by a later rebuild.
        /// </summary>
        public DataTemplate ItemTemplate { get; set; }

        public double RowSpacing { get; set; }

        public double ColumnSpacing { get; set; }

        bool _iscontentcentered;
        public bool IsContentCentered
        {
            get => _iscontentcentered;
            set
            {
                _iscontentcentered = value;
                // Applied to the live layout at once, without a rebuild.
                _items.JustifyContent = value ? FlexJustify.Center : FlexJustify.Start;
            }
        }

        readonly FlexLayout _items;

        public GridView()
        {
            _items = new FlexLayout
            {
                Direction = FlexDirection.Row,
                Wrap = FlexWrap.Wrap,
                AlignItems = FlexAlignItems.Start,
                AlignContent = FlexAlignContent.Start,
                JustifyContent = FlexJustify.Start
            };
            Content = new ScrollView { Orientation = ScrollOrientation.Vertical, Content = _items };
        }

        void OnItemsSourceChanged(IEnumerable oldvalue, IEnumerable newvalue)
        {
            if (oldvalue is INotifyCollectionChanged oldcollection)
            {
                // Unsubscribing stops a replaced collection from rebuilding this view.
                oldcollection.CollectionChanged -= OnCollectionChanged;
            }
            if (newvalue is INotifyCollectionChanged newcollection)
            {
                newcollection.CollectionChanged += OnCollectionChanged;
            }
            Rebuild();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Collections may raise changes from a worker thread, and child views are changed only
            // on the main thread.
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(Rebuild);
            }
            else
            {
                Rebuild();
            }
        }

        void Rebuild()
        {
            // Every rebuild starts from empty, so tile order always matches the source's
            // enumeration order; a null source leaves the grid empty.
            _items.Children.Clear();
            var source = ItemsSource;
            if (source == null)
            {
                return;
            }
            foreach (var item in source)
            {
                _items.Children.Add(CreateItemView(item));
            }
        }

        View CreateItemView(object item)
        {
            View view = null;
            var content = ItemTemplate?.CreateContent();
            if (content is ViewCell cell)
            {
                cell.BindingContext = item;
                if (cell is FastGridCell fastcell)
                {
                    // A FastGridCell gets the tile size before its view is taken.
                    fastcell.PrepareCell(new Size(ItemWidth, ItemHeight));
                }
                view = cell.View;
                // Detaching the view from the cell lets it become the wrapper's content, since a
                // view can have only one parent.
                cell.View = null;
            }
            else if (content is View v)
            {
                view = v;
            }
            if (view == null)
            {
                // Without a usable template each item shows its ToString text; a null item gives
                // an empty label.
                view = new Label { Text = item?.ToString() };
            }

            var wrapper = new ContentView
            {
                BindingContext = item,
                Content = view,
                WidthRequest = ItemWidth,
                HeightRequest = ItemHeight,
                Margin = new Thickness(0, 0, ColumnSpacing, RowSpacing),
                BackgroundColor = Color.White
            };
            wrapper.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => ItemSelected?.Invoke(this, new GridEventArgs<object>(item)))
            });
            return wrapper;
        }

        void UpdateSizes()
        {
            // The children are the wrappers, so new sizes apply to every existing tile without a
            // rebuild.
            foreach (var child in _items.Children)
            {
                child.WidthRequest = ItemWidth;
                child.HeightRequest = ItemHeight;
            }
        }
    }
}
