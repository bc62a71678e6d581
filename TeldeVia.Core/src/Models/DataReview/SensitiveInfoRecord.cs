/*
 * Immutable replacement pair; dependent records are optional and default to null.
 */
using System.Collections.Generic;

namespace TeldeVia.Core.Models.DataReview;

public sealed record SensitiveInfoRecord(string SensitiveInfo, string ReplacementValue, IReadOnlyList<SensitiveInfoRecord> DependentResults = null);
