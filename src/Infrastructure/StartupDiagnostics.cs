/*
 * Appends startup failures to a log file under the user's local application data folder. Each
 * entry holds a timestamp and the exception text, with secrets masked first. If logging itself
 * fails, the error is swallowed.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RennoDex.Windows.Infrastructure;

internal static partial class StartupDiagnostics
{
    internal static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RennoDex", "logs", "startup.log");

    internal static void Write(Exception error)
    {
        try
        {
            var path = LogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var entry = new StringBuilder()
                .AppendLine($"[{DateTimeOffset.Now:O}] RennoDex startup failure")
                .AppendLine(Redact(error.ToString()))
                .AppendLine();
            File.AppendAllText(path, entry.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Логирование не должно маскировать исходную ошибку
        }
    }

    private static string Redact(string value)
    {
        // The captured prefix is kept and only the value is masked. For example, "Authorization:
        // Bearer abc123, next" becomes "Authorization: Bearer [REDACTED], next", because the value
        // stops at whitespace, a comma or a semicolon.
        value = BearerRegex().Replace(value, "$1[REDACTED]");
        value = SecretAssignmentRegex().Replace(value, "$1[REDACTED]");
        return value;
    }

    [GeneratedRegex(@"(?i)(authorization\s*[:=]\s*bearer\s+)[^\s,;]+")]
    private static partial Regex BearerRegex();

    /// <summary>
    /// The match ignores case, so "Token = abc;" becomes "Token = [REDACTED];". The api-key form
    /// also matches "apikey" and "api_key".
    /// </summary>
    [GeneratedRegex(@"(?i)((?:password|token|api[-_]?key|cookie)\s*[:=]\s*)[^\s,;]+")]
    private static partial Regex SecretAssignmentRegex();
}
