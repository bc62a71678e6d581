using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TeldeVia.Core.Models;

/// <summary>
/// Message used to navigate to a specific page.
/// </summary>
public class NavigateToPageMessage : ValueChangedMessage<string>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NavigateToPageMessage"/> class.
    /// </summary>
    /// <param name="pageName">The name of the page to navigate to.</param>
    public NavigateToPageMessage(string pageName) : base(pageName)
    {
    }
}
