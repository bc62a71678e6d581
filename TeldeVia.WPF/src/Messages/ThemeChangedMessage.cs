/*
 * Carries a theme name, which must be set when created.
 */
namespace TeldeVia.WPF.Messages;

public class ThemeChangedMessage
{
    public required string Theme { get; set; }
}
