/*
 * A View that carries a Page in the bindable Content property, so the page can be assigned by
 * binding, and an IsMenu flag held in a plain field.
 */
using Xamarin.Forms;
using midafen.ViewModels;

namespace midafen.Views
{
    public class PageViewContainer : View
    {
        bool _ismenu = false;

        public PageViewContainer()
        {
        }

        /// <summary>
        /// Not backed by a BindableProperty, so unlike Content it cannot be the target of a
        /// binding.
        /// </summary>
        public bool IsMenu
        {
            get { return _ismenu; }
            set { _ismenu = value; }
        }

        public static readonly BindableProperty ContentProperty =
            BindableProperty.Create(nameof(Content), typeof(Page), typeof(PageViewContainer), default(Page));

        public Page Content
        {
            get { return (Page)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }
    }
}
