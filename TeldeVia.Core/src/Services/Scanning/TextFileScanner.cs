/*
 * Scans a text file line by line with a list of regexes chosen by ScanOptions, recording each
 * match with its file, line number and a short excerpt. SensitiveInfoPatternFactory builds and
 * caches that list per options value. ScanFileAsync groups the matches by exact matched text into
 * SensitiveInfoResult objects, then calls the factory to link each result matched by a custom
 * pattern to the longer results that contain its text. A missing file, or any failure other than
 * cancellation, yields an empty list.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>Shared regex definitions per <see cref="ScanOptions"/> instance.</summary>
internal static class SensitiveInfoPatternFactory
{
    /// <summary>
    /// Keyed by ScanOptions equality; entries are never removed, so each distinct options value
    /// keeps its compiled regexes for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<ScanOptions, IReadOnlyList<(Regex regex, bool isCustom)>> _regexCache = new();

    internal static IReadOnlyList<(Regex regex, bool isCustom)> GetPatterns(ScanOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (_regexCache.TryGetValue(options, out IReadOnlyList<(Regex regex, bool isCustom)>? cached))
        {
            return cached;
        }

        // Built in a fixed order: IP, domain, custom literal, custom regex; only the last two are
        // flagged isCustom.
        List<(Regex regex, bool isCustom)> list = [];
        if (options.SearchIp)
        {
            list.Add((new Regex(@"(?:(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])", RegexOptions.Compiled), false));
        }

        if (options.SearchDomain)
        {
            list.Add((new Regex(@"\b(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\.)+(?:com|net|org|edu|gov|mil|info|biz|name|mobi|tv|co|io|ai|app|dev|cloud|tech|online|store|blog|site|web|xyz|me|us|uk|eu|de|fr|es|it|nl|ca|au|jp|cn|in|ru|br)\b", RegexOptions.Compiled), false));
        }

        if (!string.IsNullOrEmpty(options.CustomLiteral))
        {
            // Escaping makes the literal match as plain text, ignoring case.
            list.Add((new Regex(Regex.Escape(options.CustomLiteral!), RegexOptions.IgnoreCase | RegexOptions.Compiled), true));
        }

        if (!string.IsNullOrEmpty(options.CustomRegex))
        {
            // The user's pattern is compiled as given; an invalid one throws here, and
            // ScanFileAsync catches it and returns an empty list.
            list.Add((new Regex(options.CustomRegex!, RegexOptions.IgnoreCase | RegexOptions.Compiled), true));
        }

        // If two callers build at once, GetOrAdd keeps whichever list was stored first, and every
        // caller receives that stored list.
        return _regexCache.GetOrAdd(options, list);
    }

    internal static void AddCustomPatternDependencies(List<SensitiveInfoResult> results, IReadOnlyList<(Regex regex, bool isCustom)> patterns)
    {
        // Picks each result whose text any custom pattern matches, e.g. literal "corp" picks both
        // "corp" and "mail.corp.com".
        List<SensitiveInfoResult> shorter = results.Where(result => patterns.Any(p => p.isCustom && p.regex.IsMatch(result.SensitiveInfo))).ToList();
        foreach (SensitiveInfoResult shortResult in shorter)
        {
            foreach (SensitiveInfoResult result in results)
            {
                // Contains is ordinal and case-sensitive, unlike the patterns; a result is skipped
                // if one with the same text is already linked, so "corp" gains "mail.corp.com"
                // once.
                if (result.SensitiveInfo.Contains(shortResult.SensitiveInfo) && result != shortResult && !shortResult.DependentResults.Any(dr => dr.SensitiveInfo == result.SensitiveInfo))
                {
                    shortResult.DependentResults.Add(result);
                }
            }
        }
    }
}

public sealed class TextFileScanner : ISensitiveInfoScanner
{
    private readonly ILogger<TextFileScanner> _logger;

    public TextFileScanner(ILogger<TextFileScanner> logger)
    {
        _logger = logger;
    }

    public async Task<IReadOnlyList<SensitiveInfoResult>> ScanFileAsync(string filePath, ScanOptions options, CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return [];
            }

            IReadOnlyList<(Regex regex, bool isCustom)> regexPatterns = SensitiveInfoPatternFactory.GetPatterns(options);
            List<(string MatchValue, SensitiveInfoDetail Detail)> allMatches = [];
            // Reads the whole file into memory before matching; the token can cancel the read.
            string[] lines = await File.ReadAllLinesAsync(filePath, ct);
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                ct.ThrowIfCancellationRequested();
                string line = lines[lineIndex];
                foreach ((Regex regex, bool _) in regexPatterns)
                {
                    foreach (Match m in regex.Matches(line))
                    {
                        // Path "C:\x\Review\a\b.txt" displays as "\a\b.txt"; without "Review" the
                        // full path is shown.
                        int idx = filePath.IndexOf("Review");
                        string display = idx >= 0 ? filePath.Substring(idx + "Review".Length) : filePath;
                        SensitiveInfoDetail detail = new SensitiveInfoDetail
                        {
                            FileName = filePath,
                            FilePathDisplay = display,
                            LineNumber = lineIndex + 1,
                            Context = GetContext(line, m.Index, 10, m.Length)
                        };
                        allMatches.Add((m.Value, detail));
                    }
                }
            }

            // Matches with identical text become one result with one detail per occurrence; text
            // matched by two patterns at the same spot gets two details.
            List<SensitiveInfoResult> results = allMatches
                .GroupBy(match => match.MatchValue)
                .ToDictionary(group => group.Key, group =>
                {
                    SensitiveInfoResult SensitiveInfoResult = new SensitiveInfoResult
                    {
                        SensitiveInfo = group.Key
                    };

                    foreach ((_, SensitiveInfoDetail Detail) in group)
                    {
                        SensitiveInfoResult.Details.Add(Detail);
                    }

                    return SensitiveInfoResult;
                })
                .Values
                .ToList();

            SensitiveInfoPatternFactory.AddCustomPatternDependencies(results, regexPatterns);

            return results;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded by the filter above, so cancellation still
            // reaches the caller.
            _logger.LogError(ex, $"Error in ScanFileAsync for file {filePath}");
            return [];
        }
    }

    private static string GetContext(string line, int matchIndex, int contextLength, int matchLength)
    {
        // For a 30-character line with a 4-character match at 15: start is 5, end is min(29, 29) =
        // 29, giving a 25-character excerpt.
        int start = Math.Max(0, matchIndex - contextLength);
        int end = Math.Min(line.Length - 1, matchIndex + matchLength + contextLength);
        return line.Substring(start, end - start + 1);
    }
}
