/*
 * Declares a record with no members, so receivers react to its type alone.
 */
namespace TeldeVia.WPF.Messages;

using CommunityToolkit.Mvvm.Messaging.Messages;

public sealed record ClearSensitiveInputsMessage;
