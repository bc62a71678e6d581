using System.ComponentModel;
using System.Linq;

namespace TeldeVia.Core.Models.Upload;

/// <summary>Phases of the file upload process.</summary>
public enum UploadPhase
{
    /// <summary>Initializing the upload process.</summary>
    [Description("Initializing")]
    Initializing,

    /// <summary>Obtaining storage credentials from the server.</summary>
    [Description("Getting Credentials")]
    GettingCredentials,

    /// <summary>Processing and uploading files.</summary>
    [Description("Processing")]
    Processing,

    /// <summary>Saving files to local storage.</summary>
    [Description("Saving Locally")]
    LocalSave,

    /// <summary>Retrying failed uploads.</summary>
    [Description("Retrying")]
    Retry,

    /// <summary>Completing the upload process.</summary>
    [Description("Completing")]
    Completing
}
