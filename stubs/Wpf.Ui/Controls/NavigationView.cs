// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.DependencyInjection;

namespace Wpf.Ui.Controls;

/// <summary>
/// A side pane of menu entries (<see cref="MenuItemsSource" /> on top,
/// <see cref="FooterMenuItemsSource" /> at the bottom) beside the current page. Pages are made by
/// the service provider from their type; the page, or its view model, that implements
/// <see cref="INavigationAware" /> is told when it is shown and when it is left.
/// </summary>
[TemplatePart(Name = PanePartName, Type = typeof(FrameworkElement))]
[TemplatePart(Name = MenuItemsPartName, Type = typeof(Panel))]
[TemplatePart(Name = FooterMenuItemsPartName, Type = typeof(Panel))]
[TemplatePart(Name = PageHostPartName, Type = typeof(Border))]
public class NavigationView : Control, INavigationView
{
    private const string PanePartName = "PART_Pane";
    private const string MenuItemsPartName = "PART_MenuItems";
    private const string FooterMenuItemsPartName = "PART_FooterMenuItems";
    private const string PageHostPartName = "PART_PageHost";

    // A closed pane still shows the entries' icons.
    private const double CompactPaneLength = 48;

    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen),
        typeof(bool),
        typeof(NavigationView),
        new PropertyMetadata(true, OnPaneLayoutChanged));

    public static readonly DependencyProperty OpenPaneLengthProperty = DependencyProperty.Register(
        nameof(OpenPaneLength),
        typeof(double),
        typeof(NavigationView),
        new PropertyMetadata(200d, OnPaneLayoutChanged));

    public static readonly DependencyProperty HeaderVisibilityProperty = DependencyProperty.Register(
        nameof(HeaderVisibility),
        typeof(Visibility),
        typeof(NavigationView),
        new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty MenuItemsSourceProperty = DependencyProperty.Register(
        nameof(MenuItemsSource),
        typeof(IEnumerable),
        typeof(NavigationView),
        new PropertyMetadata(null, OnMenuItemsSourceChanged));

    public static readonly DependencyProperty FooterMenuItemsSourceProperty = DependencyProperty.Register(
        nameof(FooterMenuItemsSource),
        typeof(IEnumerable),
        typeof(NavigationView),
        new PropertyMetadata(null, OnMenuItemsSourceChanged));

    private static readonly DependencyPropertyKey SelectedItemPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedItem),
        typeof(INavigationViewItem),
        typeof(NavigationView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty SelectedItemProperty = SelectedItemPropertyKey.DependencyProperty;

    private readonly PageFrame _frame = new();
    private IServiceProvider? _serviceProvider;
    private object? _currentPage;
    private FrameworkElement? _pane;
    private Panel? _menuItemsPanel;
    private Panel? _footerMenuItemsPanel;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    public NavigationView()
    {
        // Clicks of the menu entries bubble up to here.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
    }

    /// <summary>Raised after a page has been made and shown.</summary>
    public event TypedEventHandler<NavigationView, NavigatedEventArgs>? Navigated;

    /// <summary>Raised when <see cref="SelectedItem" /> changes.</summary>
    public event TypedEventHandler<NavigationView, RoutedEventArgs>? SelectionChanged;

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public double OpenPaneLength
    {
        get => (double)GetValue(OpenPaneLengthProperty);
        set => SetValue(OpenPaneLengthProperty, value);
    }

    /// <summary>Shows or hides the header above the page, which names the selected entry.</summary>
    public Visibility HeaderVisibility
    {
        get => (Visibility)GetValue(HeaderVisibilityProperty);
        set => SetValue(HeaderVisibilityProperty, value);
    }

    public IEnumerable? MenuItemsSource
    {
        get => (IEnumerable?)GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public IEnumerable? FooterMenuItemsSource
    {
        get => (IEnumerable?)GetValue(FooterMenuItemsSourceProperty);
        set => SetValue(FooterMenuItemsSourceProperty, value);
    }

    /// <summary>The menu entry of the page shown, or null when no entry opens that page.</summary>
    public INavigationViewItem? SelectedItem => (INavigationViewItem?)GetValue(SelectedItemProperty);

    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    /// <summary>
    /// WPF-UI's NavigationView keeps a back history of visited pages for GoBack; this stub records
    /// none here, so each call only replaces the page shown.
    /// </summary>
    public bool Navigate(Type pageType)
    {
        ArgumentNullException.ThrowIfNull(pageType);

        var page = CreatePage(pageType);
        if (page is null)
        {
            return false;
        }

        if (_currentPage is not null)
        {
            Observe(FindNavigationAware(_currentPage)?.OnNavigatedFromAsync());
        }

        _currentPage = page;
        _frame.Navigate(page);
        Observe(FindNavigationAware(page)?.OnNavigatedToAsync());

        Select(FindItem(pageType));
        Navigated?.Invoke(this, new NavigatedEventArgs(page));
        return true;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_frame.Parent is Border oldHost)
        {
            oldHost.Child = null;
        }

        if (GetTemplateChild(PageHostPartName) is Border pageHost)
        {
            pageHost.Child = _frame;
        }

        _pane = GetTemplateChild(PanePartName) as FrameworkElement;
        _menuItemsPanel = GetTemplateChild(MenuItemsPartName) as Panel;
        _footerMenuItemsPanel = GetTemplateChild(FooterMenuItemsPartName) as Panel;
        FillPane();
        UpdatePaneWidth();
    }

    private object? CreatePage(Type pageType)
    {
        if (_serviceProvider is null)
        {
            return null;
        }

        var pageProvider = _serviceProvider.GetService(typeof(NavigationViewPageProvider)) as NavigationViewPageProvider;
        return pageProvider?.GetPage(pageType) ?? _serviceProvider.GetService(pageType);
    }

    private static INavigationAware? FindNavigationAware(object page) =>
        page as INavigationAware
        ?? (page as INavigableView<object>)?.ViewModel as INavigationAware
        ?? (page as FrameworkElement)?.DataContext as INavigationAware;

    // Errors of the page's async handlers surface on the dispatcher, as unhandled UI errors do.
    private static async void Observe(Task? task)
    {
        if (task is not null)
        {
            await task;
        }
    }

    private INavigationViewItem? FindItem(Type pageType) =>
        Flatten(MenuItemsSource)
            .Concat(Flatten(FooterMenuItemsSource))
            .OfType<INavigationViewItem>()
            .FirstOrDefault(item => item.TargetPageType == pageType);

    private static IEnumerable<object> Flatten(IEnumerable? items)
    {
        if (items is null)
        {
            yield break;
        }

        foreach (var item in items)
        {
            yield return item;
            if (item is NavigationViewItem navigationItem)
            {
                foreach (var child in Flatten(navigationItem.MenuItems))
                {
                    yield return child;
                }
            }
        }
    }

    private void Select(INavigationViewItem? item)
    {
        if (ReferenceEquals(item, SelectedItem))
        {
            return;
        }

        SetValue(SelectedItemPropertyKey, item);
        SelectionChanged?.Invoke(this, new RoutedEventArgs());
    }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
        {
            Navigate(pageType);
        }
    }

    private static void OnMenuItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (NavigationView)d;
        if (e.OldValue is INotifyCollectionChanged oldItems)
        {
            oldItems.CollectionChanged -= view.OnMenuItemsChanged;
        }

        if (e.NewValue is INotifyCollectionChanged newItems)
        {
            newItems.CollectionChanged += view.OnMenuItemsChanged;
        }

        view.FillPane();
    }

    private void OnMenuItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => FillPane();

    private void FillPane()
    {
        Fill(_menuItemsPanel, MenuItemsSource);
        Fill(_footerMenuItemsPanel, FooterMenuItemsSource);
    }

    // Lists the entries and, indented under each, its child entries.
    private static void Fill(Panel? panel, IEnumerable? items)
    {
        if (panel is null)
        {
            return;
        }

        foreach (var indent in panel.Children.OfType<Indent>())
        {
            indent.Child = null;
        }

        panel.Children.Clear();
        AddEntries(panel, items, 0);
    }

    private static void AddEntries(Panel panel, IEnumerable? items, int depth)
    {
        if (items is null)
        {
            return;
        }

        foreach (var entry in items.OfType<UIElement>())
        {
            panel.Children.Add(depth == 0 ? entry : new Indent { Padding = new Thickness(16 * depth, 0, 0, 0), Child = entry });
            if (entry is NavigationViewItem item)
            {
                AddEntries(panel, item.MenuItems, depth + 1);
            }
        }
    }

    private static void OnPaneLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((NavigationView)d).UpdatePaneWidth();

    private void UpdatePaneWidth()
    {
        if (_pane is not null)
        {
            // The compact width is the fixed 48 in this stub, while WPF-UI exposes it as the
            // settable CompactPaneLength property.
            _pane.Width = IsPaneOpen ? OpenPaneLength : CompactPaneLength;
        }
    }

    // Holds a child entry in the pane, moved in from the left.
    private sealed class Indent : Border
    {
    }
}
