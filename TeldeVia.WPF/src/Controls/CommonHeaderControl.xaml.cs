using System.Windows.Controls;

namespace TeldeVia.WPF.Controls
{
    /// <summary>
    /// Represents the horizontal header used in all of the pages.
    /// </summary>
    public partial class CommonHeaderControl : UserControl
    {
        /// <summary>
        /// Header shared by all pages; it has no logic of its own beyond loading its XAML.
        /// </summary>
        public CommonHeaderControl()
        {
            InitializeComponent();
        }
    }
}
