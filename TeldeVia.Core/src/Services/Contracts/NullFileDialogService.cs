namespace TeldeVia.Core.Services.Contracts;

/// <summary>Used where no window can show a dialog: every dialog reads as dismissed.</summary>
public sealed class NullFileDialogService : IFileDialogService
{
    public ValueTask<string?> ShowSaveFileDialogAsync(string defaultFileName, string defaultExtension, string filter) =>
        ValueTask.FromResult<string?>(null);
}
