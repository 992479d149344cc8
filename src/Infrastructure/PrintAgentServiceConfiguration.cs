/*
 * Saves and loads the print agent service's settings in a JSON file next to the executable. Save
 * normalizes the API address with ApiClient.NormalizeBaseUrl, encrypts the token with DPAPI in
 * LocalMachine scope, and stores it as Base64. Load reverses those steps and returns the address
 * and the plain token. Clear removes the file.
 */
using System.Text;
using System.Text.Json;

namespace RennoDex.Windows.Infrastructure;

public static class PrintAgentServiceConfiguration
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "print-agent.service.json");

    public static void Save(string apiBaseUrl, string token)
    {
        // The token is checked before anything is written, so an existing settings file is never
        // replaced with one holding an empty token.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Токен агента печати не получен");
        // LocalMachine scope lets any account on this machine decrypt the token, including the
        // service account. The entropy bytes must match the ones in Load, or Unprotect fails.
        var protectedToken = System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token),
            Encoding.UTF8.GetBytes("RennoDex.PrintAgent.Service"),
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        var payload = new PrintAgentServiceSettings(ApiClient.NormalizeBaseUrl(apiBaseUrl), Convert.ToBase64String(protectedToken));
        var json = JsonSerializer.Serialize(payload);
        var temporaryPath = FilePath + ".tmp";
        // The JSON is written to a .tmp sibling and then moved over the target, so the settings
        // file is replaced in one move rather than rewritten in place.
        File.WriteAllText(temporaryPath, json, Encoding.UTF8);
        File.Move(temporaryPath, FilePath, overwrite: true);
    }

    public static (string ApiBaseUrl, string Token) Load()
    {
        if (!File.Exists(FilePath)) throw new InvalidOperationException("Служба агента ещё не настроена в приложении RennoDex");
        // Deserialize returns null only for a JSON null literal; malformed JSON throws
        // JsonException instead of reaching this message.
        var payload = JsonSerializer.Deserialize<PrintAgentServiceSettings>(File.ReadAllText(FilePath, Encoding.UTF8))
            ?? throw new InvalidOperationException("Файл настройки службы повреждён");
        // Corrupt Base64 throws FormatException here. Data copied from another machine, or
        // protected with different entropy, throws CryptographicException.
        var token = System.Security.Cryptography.ProtectedData.Unprotect(
            Convert.FromBase64String(payload.ProtectedToken),
            Encoding.UTF8.GetBytes("RennoDex.PrintAgent.Service"),
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        return (payload.ApiBaseUrl, Encoding.UTF8.GetString(token));
    }

    public static void Clear()
    {
        // Deleting a missing file is skipped, so Clear can be called repeatedly.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}

/// <summary>
/// The service's settings file: the API address and the agent token under LocalMachine DPAPI.
/// </summary>
public sealed record PrintAgentServiceSettings(string ApiBaseUrl, string ProtectedToken);
