/*
 * Bindable row model for a toolkit download list. Each property raises PropertyChanged only when
 * its value really changes. Init normalises a newly loaded instance and then tells bindings that
 * every property changed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace midafen
{
    /// <summary>
    /// One toolkit of the download list. Progress runs from 0 to 1 while installing; -1 is idle.
    /// </summary>
    public class ToolkitDownloadCellModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        int _id;
        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        bool _islocked;
        public bool IsLocked
        {
            get => _islocked;
            set => SetProperty(ref _islocked, value);
        }

        int _updatecount;
        public int UpdateCount
        {
            get => _updatecount;
            set => SetProperty(ref _updatecount, value);
        }

        int _sortorder;
        public int SortOrder
        {
            get => _sortorder;
            set => SetProperty(ref _sortorder, value);
        }

        bool _installed;
        public bool Installed
        {
            get => _installed;
            set => SetProperty(ref _installed, value);
        }

        bool _installing;
        public bool Installing
        {
            get => _installing;
            set => SetProperty(ref _installing, value);
        }

        /// <summary>
        /// Starts at -1, the idle value, rather than at 0.
        /// </summary>
        float _progress = -1;
        public float Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        string _size;
        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        Color _maincolor;
        public Color MainColor
        {
            get => _maincolor;
            set => SetProperty(ref _maincolor, value);
        }

        /// <summary>
        /// Brings a freshly loaded cell into its display state: idle unless a download is running,
        /// no negative update count, and every binding refreshed.
        /// </summary>
        public void Init()
        {
            // Installing is cleared unless progress lies in [0, 1). For example, 0.5 keeps a
            // running install, while 1 or -1 ends it.
            if (Progress < 0 || Progress >= 1)
            {
                Installing = false;
            }
            if (UpdateCount < 0)
            {
                UpdateCount = 0;
            }
            if (Title == null)
            {
                Title = "";
            }
            if (Size == null)
            {
                Size = "";
            }
            // An empty property name tells bindings that all properties changed, so the display
            // refreshes even where no value changed.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged under the caller's property name. When the
        /// new value equals the stored one under the type's default equality, it returns false and
        /// raises nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
