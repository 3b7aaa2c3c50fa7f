/*
 * Builds the side-menu page around a MenuViewModel taken from the binding context. It logs,
 * colours the list, loads the view model's data and then wires the list's gestures. A selection
 * stores a toolkit item's id in App.ToolkitId and then publishes MenuItemSelectedEvent through the
 * shared event aggregator. A delete removes a pin or a toolkit through the data repository
 * service. Failures inside either handler are logged, not rethrown.
 */
using System;

using Xamarin.Forms;

using midafen.ViewModels;
using midafen.Models;
using midafen.Events;

using Prism.Events;

namespace midafen.Views
{
    public partial class Menu : ContentPage
    {

        /// <summary>
        /// Null whenever BindingContext is not a MenuViewModel; every member below reads the view
        /// model through this cast.
        /// </summary>
        public MenuViewModel ViewModel => BindingContext as MenuViewModel;

        public Menu()
        {
            InitializeComponent();
            ViewModel.FileService.ConsoleWrite("MenuViewModel : InitializeComponent");
            listview.BackgroundColor = Color.FromHex(Constants.MENUCELL_BACKGROUND);
            AsyncHelpers.RunSync(() => ViewModel.LoadDataAsync());


            if (ViewModel != null)
            {
                ViewModel.EventAggregator.GetEvent<RotatedEvent>().Subscribe(handleRotated);
            }

            listview.ItemSelected += (sender, e) =>
            {
                ViewModel.FileService.ConsoleWrite("listView.ItemSelected");
                try
                {
                    var item = e.Value as MenuListItem;
                    var selected = item.Section;
                    // While the view model is loading, a tap is ignored, though the analytics
                    // entry below is still logged.
                    if (!ViewModel.IsLoading)
                    {
                        if (item.Section == Section.Toolkit.ToString())
                        {
                            // Set before publishing so that subscribers, and the Toolkit page that
                            // copies it into its settings when it appears, see the new id.
                            App.ToolkitId = item.Id;
                        }
                        ViewModel.EventAggregator.GetEvent<MenuItemSelectedEvent>().Publish(item);
                    }
                }
                catch (Exception ex)
                {
                    ViewModel.FileService.ConsoleWrite($"Error in Menu.xaml.cs : {ex.Message}");
                }
                // Placed after the try/catch, so it runs for every selection, including ignored
                // and failed ones.
                ViewModel.AnalyticsService.LogEvent($"{Device.RuntimePlatform.ToString()} : Main Page Opened from Menu");
            };

            listview.DeleteItem += async (sender, e) =>
            {

                try
                {
                    var item = e.Value as MenuListItem;
                    // Only Pin and Toolkit sections are deleted; items of any other section are
                    // left as they are.
                    if (item.Section == Section.Pin.ToString())
                    {
                        await ViewModel.DataRepositoryService.DeletePinById(item.Id);
                    }
                    if (item.Section == Section.Toolkit.ToString())
                    {
                        await ViewModel.DataRepositoryService.DeleteToolkitAsync(item.Id);
                    }
                }
                catch (Exception ex)
                {
                    ViewModel.FileService.ConsoleWrite($"Error in Menu.xaml.cs : {ex.Message}");
                }
            };
        }

        private void handleRotated(Dimension obj)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (ViewModel != null)
            {
                ViewModel.FileService.ConsoleWrite("Menu : OnAppearing");
            }
        }


    }
}
