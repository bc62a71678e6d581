/*
 * Code-behind for the task manager page that binds to its injected view model and has the grid
 * list the newest entries first.
 */
using TeldeVia.WPF.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;
using System.ComponentModel;

namespace TeldeVia.WPF.Views.Pages;

/// <summary>
/// Interaction logic for TaskManagerPage.xaml
/// </summary>
public partial class TaskManagerPage : INavigableView<TaskManagerViewModel>
{
    public TaskManagerViewModel ViewModel { get; }

    public TaskManagerPage(TaskManagerViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        if (TaskManagerGrid.Items.SortDescriptions != null)
        {
            // Sorts the grid's item view by its DateCreated property, descending, so an item
            // created later shows above one created earlier.
            TaskManagerGrid.Items.SortDescriptions.Add(
                new SortDescription("DateCreated", ListSortDirection.Descending));
        }
    }
}
