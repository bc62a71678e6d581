/*
 * Attaches two bool flags to navigation items: IsItemEnabled dims a disabled item and swallows its
 * left clicks, and IsItemVisible collapses it. Both default to true, so the change callbacks run
 * only when a value really differs from the current one. WithItemPropertiesEnabledVisible sets
 * both in one call and returns the same item, so it can be chained where items are built in code.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace TeldeVia.WPF.Controls
{
    public static class NavigationViewItemExtensions
    {
        public static NavigationViewItem WithItemPropertiesEnabledVisible(this NavigationViewItem item, bool isEnabled, bool isVisible)
        {
            SetIsItemEnabled(item, isEnabled);
            SetIsItemVisible(item, isVisible);
            return item;
        }

        public static readonly DependencyProperty IsItemEnabledProperty =
    DependencyProperty.RegisterAttached(
        "IsItemEnabled",
        typeof(bool),
        typeof(NavigationViewItemExtensions),
        new PropertyMetadata(true, OnIsItemEnabledChanged));

        /// <summary>
        /// A null object reads as enabled, matching the registered default; setting a value on null
        /// does nothing.
        /// </summary>
        public static bool GetIsItemEnabled(DependencyObject obj)
                    => obj?.GetValue(IsItemEnabledProperty) is bool value ? value : true;

        public static void SetIsItemEnabled(DependencyObject obj, bool value)
            => obj?.SetValue(IsItemEnabledProperty, value);

        private static void OnIsItemEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The value is still stored on other element types, but only a NavigationViewItem gets
            // the opacity, cursor and click changes.
            if (d is not NavigationViewItem item)
                return;

            bool isEnabled = (bool)e.NewValue;
            item.Opacity = isEnabled ? 1.0 : 0.5;
            item.Cursor = isEnabled ? null : Cursors.Arrow;

            // Prevent selection for disabled items
            if (!isEnabled)
            {
                // The callback fires only when the value changes from true to false, so the
                // handler is added once per disable; enabling removes it again, and removing a
                // handler that is not attached has no effect.
                item.PreviewMouseLeftButtonDown += OnItemPreviewMouseLeftButtonDown;
            }
            else
            {
                item.PreviewMouseLeftButtonDown -= OnItemPreviewMouseLeftButtonDown;
            }
        }

        private static void OnItemPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the tunnelling event handled keeps the press from reaching the item, so it
            // cannot be selected.
            e.Handled = true; // Prevent selection
        }

        public static readonly DependencyProperty IsItemVisibleProperty =
            DependencyProperty.RegisterAttached(
                "IsItemVisible",
                typeof(bool),
                typeof(NavigationViewItemExtensions),
                new PropertyMetadata(true, OnIsItemVisibleChanged));

        public static bool GetIsItemVisible(DependencyObject obj)
            => obj?.GetValue(IsItemVisibleProperty) is bool value ? value : true;

        public static void SetIsItemVisible(DependencyObject obj, bool value)
            => obj?.SetValue(IsItemVisibleProperty, value);

        private static void OnIsItemVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not NavigationViewItem item)
                return;
            bool isVisible = (bool)e.NewValue;
            // Collapsed rather than Hidden, so a hidden item also gives up its space in the list.
            item.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

    }
}
