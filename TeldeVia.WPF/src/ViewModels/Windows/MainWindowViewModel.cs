/*
 * Builds and maintains the main window's navigation menu and footer in an MVVM view model, with
 * menu entries gated by license entitlements. The constructor checks its dependencies for null and
 * subscribes to license-update messages. It sets the icon paths and a theme-dependent task-manager
 * colour and logs the assembly version. It then reads the license data once to build the main
 * menu, applies entitlement visibility, and appends the footer items. Later license updates rerun
 * only the visibility pass, moving it onto the UI dispatcher when needed. Theme toggling is handed
 * to ThemeManager along with the messenger and scan manager.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Controls;
using TeldeVia.WPF.Helpers;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.Services;
using TeldeVia.WPF.ViewModels.Pages;
using TeldeVia.WPF.Views.Pages;
using TeldeVia.WPF.Views.Pages.Compute;
using TeldeVia.WPF.Views.Pages.Database;
using TeldeVia.WPF.Views.Pages.Storage;
using TeldeVia.WPF.Views.Pages.File;

namespace TeldeVia.WPF.ViewModels.Windows;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Used for the license-update registration in the constructor and passed to ThemeManager on
    /// each theme toggle.
    /// </summary>
    private readonly IMessenger _messenger;
    /// <summary>
    /// Read once in the constructor. Later license data arrives in LicenseUpdatedMessage instead.
    /// </summary>
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Only forwarded to ThemeManager.ToggleTheme when the toggle button is clicked.
    /// </summary>
    private readonly IScanManager _scanManager;

    // Application icons
    [ObservableProperty]
    private string _applicationIcon;
    
    /// <summary>
    /// Pack URI for the light icon. The constructor also copies it into ApplicationIcon as the
    /// starting icon.
    /// </summary>
    [ObservableProperty]
    private string _applicationIconLight;
    
    [ObservableProperty]
    private string _applicationIconDark;

    // License ViewModel accessible from the view
    public LicensingViewModel LicensingViewModel { get; }

    /// <summary>
    /// Starts empty and is replaced as a whole by UpdateMenuItems. The visibility pass iterates
    /// whatever collection is current.
    /// </summary>
    [ObservableProperty]
    private ICollection<object> _menuItems = new ObservableCollection<object>();

    /// <summary>
    /// Filled once in the constructor. The entitlement visibility pass never touches footer items.
    /// </summary>
    [ObservableProperty]
    private ICollection<object> _footerMenuItems = new ObservableCollection<object>();

    /// <summary>
    /// The constructor overwrites this based on the theme at startup.
    /// </summary>
    [ObservableProperty]
    private string _taskManagerColor = "White";

    /// <summary>
    /// All dependencies except licensingViewModel are null-checked before first use. The menu must
    /// exist before visibility is applied, so the order of the final steps matters.
    /// </summary>
    public MainWindowViewModel(
        IServiceProvider serviceProvider,
        IMessenger messenger,
        ILicenseFileDataRepository licenseFileDataRepository,
        LicensingViewModel licensingViewModel,
        ILogger<MainWindowViewModel> logger,
        IScanManager scanManager)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        // Registered before the menu is built. A message handled before UpdateMenuItems runs would
        // walk the empty initial collection and change nothing.
        _messenger.Register<LicenseUpdatedMessage>(this, (recipient, message) => OnLicenseUpdated(message));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));

        // Set application icon paths
        _applicationIconLight = "pack://application:,,,/purelight.ico";
        _applicationIconDark = "pack://application:,,,/puredark.ico";
        // Assigned through the backing field, so no change notification is raised during
        // construction.
        _applicationIcon = _applicationIconLight; // Default to light theme icon


        // Set TaskManagerColor based on the current theme
        TaskManagerColor = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Light ? "#FF262626" : "White";

        // Initialize LicensingViewModel
        LicensingViewModel = licensingViewModel ?? throw new ArgumentNullException(nameof(licensingViewModel));

        // Log application version
        var version = GetAssemblyVersion();
        // If the assembly has no version, GetAssemblyVersion returns an empty string, so this logs
        // "Application Version: " with nothing after it.
        _logger.LogInformation($"Application Version: {version}");

        // UpdateMenuItems must come before UpdateMenuItemsVisibility, because the visibility pass
        // walks the MenuItems collection that UpdateMenuItems creates.
        var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
        UpdateMenuItems(licenseFileData);
        UpdateMenuItemsVisibility(licenseFileData);

        // This item has no TargetPageType. It acts only through its Click handler instead of
        // navigating.
        var themeToggleButton = new NavigationViewItem()
        {
            Content = "Toggle theme",
            Icon = new SymbolIcon { Symbol = SymbolRegular.WeatherSunny32 }
        };
        themeToggleButton.Click += OnToggleThemeClicked;

        // Footer order is separator, theme toggle, Task Manager, Licensing, Support.
        FooterMenuItems.Add(new NavigationViewItemSeparator());
        FooterMenuItems.Add(themeToggleButton);

        FooterMenuItems.Add(new NavigationViewItem()
        {
            Content = "Task Manager",
            Icon = new SymbolIcon { Symbol = SymbolRegular.TaskListLtr24 },
            TargetPageType = typeof(Views.Pages.TaskManagerPage)
        });

        FooterMenuItems.Add(new NavigationViewItem()
        {
            Content = "Licensing",
            Icon = new SymbolIcon { Symbol = SymbolRegular.PersonLock24 },
            TargetPageType = typeof(Views.Pages.LicensingPage)
        });

        FooterMenuItems.Add(new NavigationViewItem()
        {
            Content = "Support",
            Icon = new SymbolIcon { Symbol = SymbolRegular.Mail24 },
            TargetPageType = typeof(Views.Pages.SupportPage)
        });
    }

    /// <summary>
    /// Builds a fresh collection on every call: three step pages, a separator, then four category
    /// groups with tagged children. Each item is passed through WithItemPropertiesEnabledVisible
    /// with both flags true before any entitlement check.
    /// </summary>
    private void UpdateMenuItems(LicenseFileData licenseFileData)
    {
        var menuItems = new ObservableCollection<object>
        {
            new NavigationViewItem()
            {
                // The step items have no Tag and no children, so the visibility pass never changes
                // them.
                Content = "Step 1-> Collect",
                Icon = new SymbolIcon { Symbol = SymbolRegular.DataArea24 },
                TargetPageType = typeof(Views.Pages.DataCollectPage)
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),

            new NavigationViewItem()
            {
                Content = "Step 2-> Review",
                Icon = new SymbolIcon { Symbol = SymbolRegular.DataBarVertical24 },
                TargetPageType = typeof(Views.Pages.DataReviewPage)
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),

            new NavigationViewItem()
            {
                Content = "Step 3-> Upload",
                Icon = new SymbolIcon { Symbol = SymbolRegular.CloudArrowUp24 },
                TargetPageType = typeof(Views.Pages.DataUploadPage)
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),

            new NavigationViewItemSeparator(),

            new NavigationViewItem()
            {
                Content = "Compute",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Desktop20 },
                TargetPageType = typeof(ComputePage),
                MenuItemsSource = new ObservableCollection<object>
                {
                    new NavigationViewItem()
                    {
                        // Each child's Tag must be a string because GetTag reads it with an "as
                        // string" cast. A non-string tag would leave the item untouched by
                        // entitlement checks.
                        Content = "VMware",
                        TargetPageType = typeof(VMwarePage),
                        Tag = "VMware"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
                    new NavigationViewItem()
                    {
                        Content = "RVTools",
                        TargetPageType = typeof(RVToolsPage),
                        Tag = "RVTools"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true)
                }
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),

            new NavigationViewItem()
            {
                Content = "Storage",
                Icon = new SymbolIcon { Symbol = SymbolRegular.SaveEdit20 },
                TargetPageType = typeof(StoragePage),
                MenuItemsSource = new ObservableCollection<object>
                {
                    new NavigationViewItem()
                    {
                        Content = "DellECS",
                        TargetPageType = typeof(DellEcsPage),
                        Tag = "DellECS"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
                    new NavigationViewItem()
                    {
                        Content = "DellPowerScale",
                        TargetPageType = typeof(DellPowerScalePage),
                        Tag = "DellPowerScale"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
                    new NavigationViewItem()
                    {
                        Content = "DellPowerMax",
                        TargetPageType = typeof(DellPowerMaxPage),
                        Tag = "DellPowerMax"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
                    new NavigationViewItem()
                    {
                        Content = "DellPowerMaxLive",
                        TargetPageType = typeof(DellPowerMaxLivePage),
                        Tag = "DellPowerMaxLive"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
                    new NavigationViewItem()
                    {
                        Content = "NetApp",
                        TargetPageType = typeof(NetAppPage),
                        Tag = "NetApp"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true)
                }
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),

            new NavigationViewItem()
            {
                Content = "Database",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Database24 },
                TargetPageType = typeof(DatabasePage),
                MenuItemsSource = new ObservableCollection<object>
                {
                    new NavigationViewItem()
                    {
                        // The Content contains a space but the Tag does not. Entitlement lookups
                        // use the Tag, so "OracleAWR" is the key passed to EntitlementHelper.
                        Content = "Oracle AWR",
                        TargetPageType = typeof(OracleAWRPage),
                        Tag = "OracleAWR"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true)
                }
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),

            new NavigationViewItem()
            {
                Content = "File",
                Icon = new SymbolIcon { Symbol = SymbolRegular.DocumentOnePageMultiple24 },
                TargetPageType = typeof(FilePage),
                MenuItemsSource = new ObservableCollection<object>
                {
                    new NavigationViewItem()
                    {
                        // Content and Tag differ here too. The key for "SMB File Assessment" is
                        // "NetworkFileAssessment".
                        Content = "File Assessment",
                        TargetPageType = typeof(FileAssessmentPage),
                        Tag = "FileAssessment"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
                    new NavigationViewItem()
                    {
                        Content = "SMB File Assessment",
                        TargetPageType = typeof(NetworkFileAssessmentPage),
                        Tag = "NetworkFileAssessment"
                    }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true)
                }
            }.WithItemPropertiesEnabledVisible(isEnabled: true, isVisible: true),
        };

        // Assigning through the generated property raises PropertyChanged, so a bound view picks
        // up the new collection.
        MenuItems = menuItems;
    }

    /// <summary>
    /// Called from the toggle item's Click event.
    /// </summary>
    private void OnToggleThemeClicked(object sender, RoutedEventArgs e)
    {
        ThemeManager.ToggleTheme(_messenger, _scanManager);
    }

    /// <summary>
    /// Only visibility is recomputed. The menu structure built in the constructor is kept as it is.
    /// </summary>
    private void OnLicenseUpdated(LicenseUpdatedMessage message)
    {
        var licenseFileData = message.LicenseFileData;
        UpdateMenuItemsVisibility(licenseFileData);
    }

    private string GetAssemblyVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // A null Version becomes an empty string rather than null.
        return version?.ToString() ?? string.Empty;
    }

    private void UpdateMenuItemsVisibility(LicenseFileData licenseFileData)
    {
        // CheckAccess is false when called off the UI thread, for example when a license update
        // message is sent from a background thread.
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            // BeginInvoke queues the same call on the UI thread and returns at once, so the caller
            // does not wait. The queued call then passes the CheckAccess test and runs the loop.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => UpdateMenuItemsVisibility(licenseFileData)));
            return;
        }
        foreach (var item in MenuItems)
        {
            // Only top-level items that have children are inspected. Top-level items themselves
            // are never hidden, even if all their children end up collapsed.
            if (item is NavigationViewItem navigationItem && navigationItem.MenuItems != null && navigationItem.MenuItems.Count > 0)
            {
                // Update children visibility
                foreach (var childItem in navigationItem.MenuItems)
                {
                    if (childItem is NavigationViewItem childNavigationItem)
                    {
                        // For example, if EntitlementHelper returns false for "NetApp", the NetApp
                        // child becomes Collapsed and takes no layout space, while its Storage
                        // parent stays shown.
                        var tag = GetTag(childNavigationItem);
                        // Children with a null or non-string Tag keep their current visibility.
                        if (tag != null)
                        {
                            // Visibility is set in both directions, so a later license update can
                            // show a child again after it was collapsed.
                            childNavigationItem.Visibility = EntitlementHelper.IsEntitlementVisible(licenseFileData, tag)
                                ? Visibility.Visible
                                : Visibility.Collapsed;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null when the Tag is unset or is not a string.
    /// </summary>
    internal static string? GetTag(NavigationViewItem item)
    {
        return item.Tag as string;
    }

}
