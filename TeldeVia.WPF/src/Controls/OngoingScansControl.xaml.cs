using System.Windows;
using System.Windows.Controls;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.Controls
{
    /// <summary>
    /// Represents a user control that displays ongoing asynchronous operations or scans, typically used in conjunction
    /// with a view model ({CardActionsControlViewModel}) to provide real-time feedback on active tasks.
    /// </summary>
    /// <remarks>OngoingScansControl is intended for use in scenarios where multiple background operations
    /// need to be monitored by users, such as scan results or task progress. The control binds to its dependency
    /// property <see cref="ViewModelProperty"/> (CardActionsControlViewModel), enabling integration with MVVM patterns
    /// and allowing the display to update asynchronously as operations progress. This design supports scalable user
    /// interfaces that respond asynchronously and handle multiple ongoing processes concurrently.</remarks>
    public partial class OngoingScansControl : UserControl
    {
        // ------------------------------------------------
        // Async ongoing tasks dependency property for view model
        // ------------------------------------------------

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("OngoingScansControlViewModel", typeof(CardActionsControlViewModel), typeof(CardActionsControl));

        /// <summary>
        /// Shows progress for ongoing scans. The view-model property is registered with
        /// CardActionsControl as its owner and under the name "OngoingScansControlViewModel", so it
        /// has to be looked up under that owner and name.
        /// </summary>
        public OngoingScansControl()
        {
            InitializeComponent();
        }
    }
}
