// Stand-in for Prism's Prism.Mvvm: BindableBase (Prism.Core) and ViewModelLocator (Prism.Forms).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Prism.Navigation;
using Unity;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Assigns and raises PropertyChanged unless the value is unchanged.</summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// prism:ViewModelLocator.AutowireViewModel="True": sets the view's BindingContext (synchronously, while
    /// InitializeComponent runs) to &lt;ns with .Views. -> .ViewModels.&gt;&lt;Name&gt;ViewModel (or Model when the
    /// name ends in View) from the view's assembly, built by the container with this page's INavigationService.
    /// </summary>
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool), typeof(ViewModelLocator), false,
                propertyChanged: OnAutowireViewModelChanged);

        public static bool GetAutowireViewModel(BindableObject bindable) => (bool)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool value) => bindable.SetValue(AutowireViewModelProperty, value);

        private static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(newValue is bool on) || !on) return;
            var viewType = bindable.GetType();
            var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            var viewModelType = viewType.Assembly.GetType(name + (name.EndsWith("View") ? "Model" : "ViewModel"));
            if (viewModelType == null) return;
            var container = Prism.Unity.PrismApplication.CurrentContainer;
            var navigation = new PageNavigationService(container, bindable as Element);
            bindable.BindingContext = container.Resolve(viewModelType, new DependencyOverride(typeof(INavigationService), navigation));
        }
    }
}
