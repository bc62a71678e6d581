using System.Windows;
using System.Windows.Controls;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.Controls
{
    /// <summary>
    /// Represents a reusable UI control designed for displaying and interacting with card actions, including
    /// backup and restore functionalities.
    /// </summary>
    /// <remarks>CardActionsControl is typically used within specific card management scenarios, such as
    /// arrays, to provide users with actions like backing up or restoring arrays. The control binds to a
    /// CardActionsControlViewModel, which encapsulates the logic and commands for these operations. By embedding this
    /// control in applicable views, you can offer consistent backup and restore functionality without duplicating UI
    /// logic. The control inherits standard member access semantics from UserControl and supports integration with MVVM
    /// data binding patterns.</remarks>
    public partial class CardActionsControl : UserControl
    {
        //------------------------------------------------
        // Dependency property for view model
        //------------------------------------------------

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("CardActionsControlViewModel", typeof(CardActionsControlViewModel), typeof(CardActionsControl));

        /// <summary>
        /// Backup and restore actions for a card. The view-model property is registered under the
        /// name "CardActionsControlViewModel" rather than "ViewModel", so bindings have to use that
        /// name, and no CLR wrapper is declared.
        /// </summary>
        public CardActionsControl()
        {
            InitializeComponent();
        }
    }
}
