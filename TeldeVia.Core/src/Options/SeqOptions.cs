namespace TeldeVia.Core.Options;

/// <summary>Settings section "Seq": the log server; no Url means no Seq sink.</summary>
public class SeqOptions
{
    public string? Url { get; set; }

    public string? ApiKey { get; set; }
}
