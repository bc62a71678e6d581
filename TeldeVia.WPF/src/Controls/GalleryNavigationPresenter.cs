/*
 * Turns a clicked gallery template button into page navigation. The constructor gives each
 * instance its own command, and the command passes the button's string parameter to
 * OnTemplateButtonClick. That method resolves a page type from the name and asks the app's
 * navigation service to open it.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Input;

namespace TeldeVia.WPF.Controls
{
    public class GalleryNavigationPresenter : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(object),
            typeof(GalleryNavigationPresenter),
            new PropertyMetadata(null));

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly DependencyProperty TemplateButtonCommandProperty = DependencyProperty.Register(
            nameof(TemplateButtonCommand),
            typeof(IRelayCommand),
            typeof(GalleryNavigationPresenter),
            new PropertyMetadata(null));

        public IRelayCommand TemplateButtonCommand
        {
            get => (IRelayCommand)GetValue(TemplateButtonCommandProperty);
        }

        public GalleryNavigationPresenter()
        {
            // The command is set here because the property has no public setter; a null parameter
            // becomes an empty string before lookup.
            SetValue(TemplateButtonCommandProperty, new RelayCommand<string>(o =>
            {
                OnTemplateButtonClick(o ?? string.Empty);
            }));
        }

        /// <summary>
        /// Called when a template button of the gallery item template is clicked.
        /// </summary>
        private void OnTemplateButtonClick(string parameter)
        {
            var navigationService = App.GetService<INavigationService>();
            if (navigationService == null){
                return;
            }
            
            // The converter trims and lowercases the name and appends "page", so "Settings"
            // matches a type named SettingsPage under TeldeVia.WPF.Views.Pages; no match gives
            // null and nothing is opened.
            Type? navigateType = Helpers.Converters.NameToPageTypeConverter.Convert(parameter);
            if (navigateType != null){
                navigationService.Navigate(navigateType);
            }

        }
    }
}
