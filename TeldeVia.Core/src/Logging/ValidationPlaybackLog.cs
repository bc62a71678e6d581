using System.Collections;
using System.ComponentModel;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Writes a form's validation errors into the user-visible activity log.
/// For each property only the first non-empty error is written, once per message:
/// an unchanged error is not logged again, and a cleared error allows the same
/// message to be logged the next time it appears.
/// </summary>
public static class ValidationPlaybackLog
{
    public static void Watch(INotifyDataErrorInfo form)
    {
        ArgumentNullException.ThrowIfNull(form);

        // Last message written per property, so an unchanged error is not written twice.
        var shown = new Dictionary<string, string>(StringComparer.Ordinal);
        form.ErrorsChanged += (_, e) =>
        {
            var property = e.PropertyName ?? string.Empty;
            // Uses the raw PropertyName, so a null name asks the form for its entity-level errors
            // while storing them under the empty key.
            var message = First(form.GetErrors(e.PropertyName));
            // The lock covers only the dictionary; the log write happens outside it, since
            // ErrorsChanged may be raised from several threads.
            lock (shown)
            {
                // A cleared error forgets the last message, so the same message is written again
                // if it comes back.
                if (message == null)
                {
                    shown.Remove(property);
                    return;
                }

                if (shown.TryGetValue(property, out var recorded) && recorded == message)
                {
                    return;
                }

                shown[property] = message;
            }

            UserVisibleLog.Write(UserVisibleLog.Validation, property, message);
        };
    }

    private static string? First(IEnumerable? errors)
    {
        foreach (var error in errors ?? Array.Empty<object>())
        {
            // Errors are reduced to their text; null or blank entries are skipped rather than
            // ending the search.
            var text = error?.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return null;
    }
}
