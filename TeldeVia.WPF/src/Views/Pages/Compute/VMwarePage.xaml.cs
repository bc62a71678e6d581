/*
 * Binds the VMware page to its view model and focuses the hostname box once the page has loaded.
 * It empties the password box whenever a ClearSensitiveInputsMessage is sent through the default
 * messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Pages.Compute;
using Wpf.Ui.Abstractions.Controls;
using System.Windows;

namespace TeldeVia.WPF.Views.Pages.Compute;

/// <summary>
/// Interaction logic for VMwarePage.xaml.
/// </summary>
public partial class VMwarePage : INavigableView<VMwareViewModel>
{
    public VMwarePage(VMwareViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        Loaded += (_, _) => this.HostnameBox.Focus();
        // PasswordBox.Password is not a dependency property and cannot be bound, so the clear
        // request arrives as a message.
        WeakReferenceMessenger.Default.Register<ClearSensitiveInputsMessage>(
            this,
            (_, _) => this.PwdBox.Password = string.Empty);
    }

    public VMwareViewModel ViewModel
    {
        get;
    }

    private void ScrollToBottom(object sender, RoutedEventArgs e)
    {
        this.PageScrollViewer.ScrollToBottom();
    }
}
