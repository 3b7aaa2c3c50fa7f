/*
 * Bindable row model for one alert, with each property raising change notification through
 * SetProperty. Read is the one setter with side effects: it keeps NotRead as its negation and
 * picks ForeColor, so unread alerts show green and read ones white.
 */
using Prism.Mvvm;
using Xamarin.Forms;

namespace midafen.ViewModels
{
    public class AlertViewModel : BindableBase
    {
        private int _id;
        private string _title;
        private string _description;
        /// <summary>
        /// Stays at the field's default value until Read is first set, since the Read setter is the
        /// only code here that assigns ForeColor.
        /// </summary>
        private Color _forecolor;
        private string _html;
        private string _date;
        /// <summary>
        /// The Read setter keeps this as the negation of _read; setting NotRead directly changes
        /// neither Read nor ForeColor.
        /// </summary>
        private bool _notread;
        private bool _read;
        private bool _deleted;
        private int _sortorder;

        public int Id
        {
            get { return _id; }
            set { SetProperty(ref _id, value); }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        public string Description
        {
            get { return _description; }
            set { SetProperty(ref _description, value); }
        }


        public bool NotRead
        {
            get { return _notread; }
            set { SetProperty(ref _notread, value); }
        }

        public bool Read
        {
            get { return _read; }
            set {
            
                // SetProperty runs first so NotRead and ForeColor are derived from the stored
                // value; both are reassigned even when Read did not change.
                SetProperty(ref _read, value);

                NotRead = !_read;

                if (NotRead)
                {
                    
                    ForeColor = Color.Green;
                }
                else
                {

                    ForeColor = Color.White;
                }
            
            }
        }

        public Color ForeColor
        {
            get { return _forecolor; }
            set { SetProperty(ref _forecolor, value); }
        }


        public string Html
        {
            get { return _html; }
            set { SetProperty(ref _html, value); }
        }
        public string Date
        {
            get { return _date; }
            set { SetProperty(ref _date, value); }
        }

        public bool Deleted
        {
            get { return _deleted; }
            set { SetProperty(ref _deleted, value); }
        }
        public int SortOrder
        {
            get { return _sortorder; }
            set { SetProperty(ref _sortorder, value); }
        }
        public AlertViewModel()
        {

        }

    }
}
