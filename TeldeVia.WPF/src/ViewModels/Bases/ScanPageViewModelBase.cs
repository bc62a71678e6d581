/*
 * A WPF-side scan-page base that adds no members; its constructor hands the site info service,
 * logger and dispatcher straight to the core base.
 */
using TeldeVia.Core.Services.Contracts;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Services;

namespace TeldeVia.WPF.ViewModels.Bases;

public abstract class ScanPageViewModelBase : TeldeVia.Core.ViewModels.Bases.ScanPageViewModelBase
{
    protected ScanPageViewModelBase(ISiteInfoService siteInfoService, ILogger logger, IDispatcher dispatcher)
        : base(siteInfoService, logger, dispatcher)
    {
    }
}
