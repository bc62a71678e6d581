/*
 * Wraps a double progress value in the toolkit's value-changed message.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TeldeVia.WPF.Messages;

public class UploadProgressMessage : ValueChangedMessage<double>
{
    public UploadProgressMessage(double progress)
        : base(progress)
    {
    }
}
