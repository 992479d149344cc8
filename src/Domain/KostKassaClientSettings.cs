/*
 * Settings record whose defaults describe a disabled client with empty fields; Validate throws on
 * the first failed check and otherwise returns the same instance, and the envelope pairs settings
 * with an Ok flag.
 */
namespace RennoDex.Windows.Domain;

public sealed record KostKassaClientSettings(
    string Provider = "kost_kassa",
    string BaseUrl = "",
    string CashboxId = "",
    string Token = "",
    bool Enabled = false,
    bool AllowNonFiscal = false,
    string ExecutionMode = "client_direct")
{
    public KostKassaClientSettings Validate()
    {
        if (!Enabled)
        {
            throw new InvalidOperationException("Фискализация Кост Касса отключена");
        }

        // Only an absolute https URL passes; http or a relative path throws.
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Укажите HTTPS-адрес Кост Касса");
        }

        // CashboxId stays a string but must parse as an int above zero, so "0", "-3" or "abc" all
        // throw.
        if (!int.TryParse(CashboxId, out var cashboxId) || cashboxId <= 0)
        {
            throw new ArgumentException("ID кассы Кост Касса должен быть положительным числом");
        }

        if (string.IsNullOrWhiteSpace(Token))
        {
            throw new ArgumentException("Не задан REST API token Кост Касса");
        }

        if (ExecutionMode != "client_direct")
        {
            throw new InvalidOperationException("Для Windows-кассы требуется прямая фискализация");
        }

        return this;
    }
}

public sealed record KostKassaSettingsEnvelope(
    bool Ok,
    KostKassaClientSettings? Result);
