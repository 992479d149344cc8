/*
 * Records for guest QR preorders and for additions to existing orders, in the shape a response
 * delivers them, with computed display strings that JsonIgnore keeps out of serialization.
 */
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;

public sealed record GuestPreorder(
    string Id,
    string Number,
    string LocationId,
    string HallName,
    string TableName,
    string GuestName,
    string GuestPhone,
    int Guests,
    string Comment,
    string Status,
    long TotalTiyn,
    long SubmittedAt,
    long ExpiresAt,
    IReadOnlyList<GuestPreorderLine> Lines,
    string? ServiceOrderId = null,
    string RejectionReason = "")
{
    /// <summary>
    /// TotalTiyn holds hundredths; dividing by 100m keeps decimal precision, so 123450 becomes
    /// 1234.50 and is then formatted with two decimals under the current culture.
    /// </summary>
    [JsonIgnore]
    public string TotalText => $"{TotalTiyn / 100m:N2} ₸";

    [JsonIgnore]
    public string SourceText => $"QR · {HallName} · {TableName}";

    /// <summary>
    /// A blank or whitespace name falls back to the count alone, so 3 guests gives "3 гост.".
    /// </summary>
    [JsonIgnore]
    public string GuestText => string.IsNullOrWhiteSpace(GuestName) ? $"{Guests} гост." : $"{GuestName} · {Guests} гост.";

    /// <summary>
    /// True only for these two exact status strings; any other value or casing gives false.
    /// </summary>
    [JsonIgnore]
    public bool CanRespond => Status is "submitted" or "needs_confirmation";
}

/// <summary>
/// Additions may be absent and then stay null.
/// </summary>
public sealed record GuestPreordersResponse(
    long GeneratedAt,
    IReadOnlyList<GuestPreorder> GuestPreorders,
    IReadOnlyList<GuestOrderAddition>? GuestOrderAdditions = null);

public sealed record GuestOrderAddition(
    string Id,
    string OrderId,
    string OrderNumber,
    string LocationId,
    string HallName,
    string TableName,
    string Status,
    long TotalTiyn,
    long SubmittedAt,
    IReadOnlyList<GuestPreorderLine> Lines,
    string RejectionReason = "")
{
    [JsonIgnore]
    public string TotalText => $"{TotalTiyn / 100m:N2} ₸";

    /// <summary>
    /// Same status rule as the preorder's CanRespond.
    /// </summary>
    [JsonIgnore]
    public bool CanRespond => Status is "submitted" or "needs_confirmation";
}
