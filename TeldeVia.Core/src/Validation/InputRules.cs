namespace TeldeVia.Core.Validation;

/// <summary>
/// Shared validation length caps.
/// </summary>
public static class InputRules
{
    /// <summary>Username length bounds.</summary>
    public const int UsernameMin = 1;
    /// <summary>
    /// Length caps count characters and are inclusive on both ends.
    /// </summary>
    public const int UsernameMax = 256;

    /// <summary>Password length bounds.</summary>
    public const int PasswordMin = 1;
    public const int PasswordMax = 256;

    /// <summary>vCenter duration bounds.</summary>
    public const int VMwareDurationMin = 1;
    /// <summary>
    /// Inclusive duration range; the unit is set by the code that reads it.
    /// </summary>
    public const int VMwareDurationMax = 950;

    /// <summary>vCenter scan threads.</summary>
    public const int VMwareThreadsMin = 1;
    /// <summary>
    /// Inclusive range of concurrent scan threads, from 1 to 32.
    /// </summary>
    public const int VMwareThreadsMax = 32;

    /// <summary>PowerScale real-time duration bounds.</summary>
    public const int PowerScaleRealtimeMin = 1;
    /// <summary>
    /// Inclusive range from 1 to 168, which equals one week if the unit is hours.
    /// </summary>
    public const int PowerScaleRealtimeMax = 168;
}
