using System.IO;
using TeldeVia.Core.Helpers;

namespace TeldeVia.Core.Options;

/// <summary>Where the substitution rules are kept; nothing binds it, so the default is used.</summary>
public class SubstitutionLogOptions
{
    public string FilePath { get; set; } = Path.Combine(ApplicationPaths.PrivatePath, "substitutionLog.json");
}
