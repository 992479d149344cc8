/*
 * Wraps the Kost Kassa V1 HTTP API for fiscal sales receipts, returns, cash in and out, shift
 * closing and receipt status look-ups. Money arrives in tiyn and quantities in thousandths, and
 * both are divided by 100 and 1000 into the decimal units sent in the JSON bodies. Every POST goes
 * through PostAsync and then ReadResponseAsync, which turns a non-JSON or non-2xx answer into a
 * KostKassaException. When an operation that changes state loses its answer to a transport failure
 * or timeout, it throws a KostKassaException whose second argument is true instead of sending
 * again. A sale's lines are merged before sending, its outcome is checked again by externalId when
 * unclear, and its posting parts are mapped back to the order's own lines, where a partial return
 * later reads them.
 */
using System.Net.Http.Headers;
using RennoDex.Windows.Domain;
using System.Text;
using System.Text.Json;
namespace RennoDex.Windows.Infrastructure;

/// <summary>Postman V1 только: token в body, externalId UUID, без clientReceiptId.</summary>
public sealed partial class KostKassaV1Client : IDisposable
{
    /// <summary>
    /// One client per instance, with the /api/v1/ base address, the JSON Accept header, the Bearer
    /// token and the user agent set once for every request.
    /// </summary>
    private readonly HttpClient _http;
    private readonly KostKassaClientSettings _settings;
    /// <summary>
    /// Web defaults use camelCase names, which leaves the anonymous-type names here (cashboxId,
    /// sum_cash, externalId) as written; dictionary keys are not renamed.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public KostKassaV1Client(KostKassaClientSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings.Validate();
        var baseUrl = settings.BaseUrl.Trim().TrimEnd('/');
        if (!baseUrl.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase)) baseUrl += "/api/v1";
        // The second argument is true only for the handler created here, so a caller's handler
        // outlives this client and must be disposed by the caller.
        _http = new HttpClient(handler ?? new HttpClientHandler(), handler is null)
        {
            BaseAddress = new Uri(baseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(90)
        };
        // The token travels both as the Bearer header and in each body or query string.
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RennoDex-Windows/" + ApiClient.ClientVersion);
    }

    /// <summary>
    /// Connectivity check: it posts getStateShift and accepts any answer that has a result
    /// property, whatever that property holds.
    /// </summary>
    public async Task TestAsync(CancellationToken cancellationToken = default)
    {
        var root = await PostAsync("getStateShift", new { token = _settings.Token, cashboxId = ParseCashboxId() }, cancellationToken);
        _ = root.TryGetProperty("result", out _) ? root : throw new KostKassaException("Кост Касса вернула некорректный ответ");
    }

    /// <summary>
    /// Tiyn are converted to currency units, for example 12345 becomes 123.45. A lost answer is not
    /// retried, because a second call could move the cash twice.
    /// </summary>
    public Task CashInAsync(long amountTiyn, CancellationToken cancellationToken = default) => ExecuteNonIdempotentAsync("addPayCashbox", new
    {
        token = _settings.Token,
        cashboxId = ParseCashboxId(),
        sum_cash = amountTiyn / 100m
    }, cancellationToken);

    public Task CashOutAsync(long amountTiyn, CancellationToken cancellationToken = default) => ExecuteNonIdempotentAsync("withdrawPayCashbox", new
    {
        token = _settings.Token,
        cashboxId = ParseCashboxId(),
        sum_cash = amountTiyn / 100m
    }, cancellationToken);

    /// <summary>
    /// section and clear_receipt are sent as fixed values on every close.
    /// </summary>
    public Task CloseShiftAsync(CancellationToken cancellationToken = default) => ExecuteNonIdempotentAsync("closeShift", new
    {
        token = _settings.Token, cashboxId = ParseCashboxId(), section = 3, clear_receipt = 0
    }, cancellationToken);

    /// <summary>
    /// Accepts externalId only as a GUID, because the same id is later used to look the receipt up
    /// when the answer is lost or not fiscal.
    /// </summary>
    public async Task<KostFiscalConfirmation> CreateReceiptAsync(string externalId, IReadOnlyCollection<OrderLine> lines, long subtotalTiyn, long totalTiyn, string paymentMethod, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(externalId, out _)) throw new ArgumentException("Для Кост Касса требуется стабильный GUID операции");
        // A discount is sent as a negative amount: subtotal 10000 and total 9000 give -10.00, and
        // a total at or above the subtotal gives 0.
        if (lines.Count == 0 || totalTiyn <= 0) throw new ArgumentException("Нельзя фискализировать пустой чек");
        // mergedInto gets one entry per source line, the index of its merged receipt line, so the
        // fiscal mappings can be spread back over the order's lines later.
        var mergedInto = new List<int>();
        var fiscalLines = AggregateReceiptLines(lines, mergedInto);
        var items = fiscalLines.Select(BuildPosition).ToArray();
        var request = new
        {
            token = _settings.Token,
            cashboxId = ParseCashboxId(),
            externalId,
            items,
            payments = new[] { new { sum = totalTiyn / 100m, type = PaymentMethod(paymentMethod) } },
            discount = subtotalTiyn > totalTiyn ? -(subtotalTiyn - totalTiyn) / 100m : 0m
        };
        KostFiscalConfirmation? confirmation = null;
        Exception? uncertainError = null;
        try
        {
            // A KostKassaException from the API or from Normalize is not caught here and
            // propagates. Only a non-fiscal status or a lost answer goes on to reconciliation.
            confirmation = Normalize(await PostAsync("createReceipt", request, cancellationToken), externalId, totalTiyn, fiscalLines);
            if (IsFiscalStatus(confirmation.Status)) return OwnLineMappings(confirmation, lines, fiscalLines, mergedInto);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // The request may or may not have reached the register, so the look-up by externalId
            // decides the outcome.
            uncertainError = exception;
        }

        // Reconciliation runs both after a transport failure (confirmation is null) and after a
        // non-fiscal answer (uncertainError is null).
        return OwnLineMappings(await ReconcileReceiptAsync(request, externalId, totalTiyn, fiscalLines, confirmation, uncertainError, cancellationToken), lines, fiscalLines, mergedInto);
    }

    /// <summary>
    /// Mappings over the receipt's merged lines handed on by the order's own lines: each takes the
    /// posting part of the receipt line it was merged into, with its share of that line's fiscal quantity.
    /// </summary>
    private static KostFiscalConfirmation OwnLineMappings(KostFiscalConfirmation confirmation, IReadOnlyCollection<OrderLine> lines, OrderLine[] fiscalLines, List<int> mergedInto) =>
        confirmation.LineMappings is not { Count: > 0 } mappings ? confirmation : confirmation with
        {
            LineMappings = lines.Select((line, i) => mappings[mergedInto[i]] with
            {
                LineIndex = i,
                FiscalQuantityMilli = (long)decimal.Round((decimal)mappings[mergedInto[i]].FiscalQuantityMilli * line.QuantityMilli / fiscalLines[mergedInto[i]].QuantityMilli, MidpointRounding.AwayFromZero)
            }).ToArray()
        };

    /// <summary>
    /// Looks the receipt up by externalId. A fiscalized receipt is returned; an outcome still
    /// unknown after a transport failure throws with outcomeUncertain, and a non-fiscal answer is
    /// accepted only where the settings allow non-fiscal sales.
    /// </summary>
    private async Task<KostFiscalConfirmation> ReconcileReceiptAsync(object request, string externalId, long totalTiyn, IReadOnlyList<OrderLine> lines, KostFiscalConfirmation? confirmation, Exception? uncertainError, CancellationToken cancellationToken)
    {
        // Set when the status look-up reports a fiscal status but no receipt number or sign could
        // be read from the body.
        var fiscalWithoutIdentity = false;
        try
        {
            var status = await ReceiptStatusDetailsAsync(externalId, cancellationToken);
            var reconciled = NormalizeStatusConfirmation(status.Body, externalId, totalTiyn, lines, confirmation);
            if (reconciled is not null) return reconciled;
            // Fiscalized without the receipt's number or sign: a refund could not reference it,
            // so it is left for a manual check rather than reported as failed.
            fiscalWithoutIdentity = IsFiscalStatus(status.Status);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // ??= keeps the createReceipt failure when both calls fail, so the first error is the
            // one recorded.
            uncertainError ??= exception;
        }
        catch (KostKassaException)
        {
            // A refused look-up leaves the outcome as the first answer left it.
        }
        // The second argument marks the outcome as uncertain. The message tells the operator to
        // reconcile by externalId.
        if (uncertainError is not null || fiscalWithoutIdentity)
            throw new KostKassaException("Результат фискализации Кост Касса неизвестен. Продажа не проведена; выполните сверку по externalId " + externalId + ".", true);
        // A non-fiscal first answer is kept as the result only when AllowNonFiscal is set.
        // Otherwise the sale fails as not fiscalized.
        if (confirmation is not null && _settings.AllowNonFiscal) return confirmation;
        throw new KostKassaException("Кост Касса не присвоила чеку фискальный признак");
    }

    /// <summary>mergedInto, when given, gets for each source line the index of the result line it went into.</summary>
    public static OrderLine[] AggregateReceiptLines(IEnumerable<OrderLine> source, List<int>? mergedInto = null)
    {
        var result = new List<OrderLine>();
        foreach (var line in source)
        {
            // Lines merge only when product, name, unit, unit price, comment and modifiers in
            // order all match; the first such result line is the one compared.
            var match = result.FirstOrDefault(item => item.ProductId == line.ProductId && item.ProductName == line.ProductName && item.Unit == line.Unit && item.UnitPriceTiyn == line.UnitPriceTiyn && item.Comment == line.Comment && item.Modifiers.SequenceEqual(line.Modifiers));
            if (match is null) result.Add(CloneFiscalLine(line));
            else
            {
                var qty = match.QuantityMilli + line.QuantityMilli;
                var lineTotal = match.LineTotalTiyn + line.LineTotalTiyn;
                // Expected total of the merged quantity, truncated to whole tiyn: 1000 plus 2000
                // milli at 150 tiyn gives 450, so parts of 150 and 300 merge.
                var canonical = (long)((decimal)qty * match.UnitPriceTiyn / 1000m);
                // If the parts hold rounded totals (for example 0.5 kg at 333 tiyn), their sum can
                // differ from the truncated product, and the line stays separate.
                if (lineTotal != canonical)
                {
                    // The local receipt stores only whole tiyn and therefore cannot reconstruct
                    // the exact source of a rounded half-tiyn total. Never aggregate to a value
                    // which contradicts the authoritative Kost Kassa fiscal quantity invariant.
                    result.Add(CloneFiscalLine(line));
                }
                else
                {
                    // Only the clone held in result is changed, so the caller's line keeps its own
                    // QuantityMilli, which OwnLineMappings divides by later.
                    match.QuantityMilli = qty;
                    mergedInto?.Add(result.IndexOf(match));
                    continue;
                }
            }
            // Reached both for a new line and for a refused merge; either way the line just added
            // is the one this source line maps to.
            mergedInto?.Add(result.Count - 1);
        }
        return result.ToArray();
    }

    /// <summary>
    /// A fresh object with its own copy of the modifier list, so merging can change the quantity
    /// without touching the order.
    /// </summary>
    private static OrderLine CloneFiscalLine(OrderLine line) => new()
    {
        Id = line.Id,
        ProductId = line.ProductId,
        ProductName = line.ProductName,
        Unit = line.Unit,
        QuantityMilli = line.QuantityMilli,
        UnitPriceTiyn = line.UnitPriceTiyn,
        Comment = line.Comment,
        Course = line.Course,
        Modifiers = line.Modifiers.ToList()
    };

    /// <summary>
    /// Sends a full return when nothing was refunded before and every remaining line is selected in
    /// full; otherwise it sends only the selected posting parts with fiscal quantities.
    /// </summary>
    public async Task<KostFiscalReturnConfirmation> ReturnReceiptAsync(string operationId, SaleReceipt receipt, IReadOnlyCollection<RefundLineSelection> selectedLines, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(operationId, out _)) throw new ArgumentException("Для возврата требуется GUID операции RennoDex");
        // The original check must be identified by a number or a fiscal sign, because one of the
        // two is sent to the register below.
        if (receipt.Fiscal is null || (string.IsNullOrWhiteSpace(receipt.Fiscal.ReceiptId) && string.IsNullOrWhiteSpace(receipt.Fiscal.FiscalSign)))
            throw new KostKassaException("У исходной продажи нет номера или фискального признака Кост Касса");
        if (selectedLines.Count == 0) throw new ArgumentException("Не выбраны позиции возврата");
        // Full refund only when nothing was refunded before and every line is selected with its
        // whole quantity; then no items are sent and the whole original receipt is returned.
        var fullReceipt = receipt.Lines.All(line => line.RefundedMilli == 0) && receipt.Lines.Where(line => line.RemainingMilli > 0).All(line => selectedLines.Any(selected => selected.Line.Index == line.Index && selected.QuantityMilli == line.RemainingMilli));
        KostFiscalReturnItem[] returnedItems = [];
        object? partialItems = null;
        if (!fullReceipt)
        {
            returnedItems = selectedLines.Select(selected =>
            {
                var line = selected.Line;
                // A partial return needs the posting part and fiscal quantity stored from the
                // sale's mappings. Without them the line cannot be named to the register.
                if (line.PostingPartId is not > 0 || line.FiscalQuantityMilli <= 0)
                    throw new KostKassaException($"Для позиции «{line.ProductName}» отсутствует postingPartId исходного фискального чека. Частичный возврат заблокирован.");
                // Scales the returned share onto the quantity the register knows. A 2500-milli
                // weighed line sent as quantity 1, with 1250 returned, gives 1250 × 1 / 2500 =
                // 0.500. A 3000-milli line sent as 3, with 1000 returned, gives 1.000.
                var fiscalQuantity = decimal.Round(selected.QuantityMilli * (line.FiscalQuantityMilli / 1000m) / line.QuantityMilli, 3, MidpointRounding.AwayFromZero);
                // Only the exact original posting-part identity can be sent to KostKassa.
                // Receipt line id/name/index/price/amounts/quantity never create identity
                // and are never used as sorted or positional substitutes.
                if (fiscalQuantity <= 0) throw new KostKassaException($"Некорректное количество возврата «{line.ProductName}»");
                return new KostFiscalReturnItem(line.Index, line.PostingPartId.Value, fiscalQuantity);
            }).ToArray();
            // Lines merged into one receipt line share its posting part, which is returned once with their quantities added.
            partialItems = returnedItems.GroupBy(item => item.PostingPartId).Select(part => new { posting_id = part.Key, qty = part.Sum(item => item.Count) }).ToArray();
        }
        // The ratio of the paid total to the sum of line amounts spreads any receipt discount:
        // lines of 10000 and a total of 9000 give 0.9, so half of a 4000 line refunds 1800. A zero
        // sum leaves the ratio at 1.
        var receiptAmount = receipt.Lines.Sum(line => line.AmountTiyn);
        var conversion = receiptAmount > 0 ? receipt.TotalTiyn / (decimal)receiptAmount : 1m;
        var amountTiyn = (long)decimal.Round(selectedLines.Sum(selected => (decimal)selected.Line.AmountTiyn * selected.QuantityMilli / selected.Line.QuantityMilli) * conversion, 0, MidpointRounding.AwayFromZero);
        // A dictionary is used so receipt_id, fiscal_sign and items are sent only when there is a
        // value for them.
        var requestBody = new Dictionary<string, object?>
        {
            ["token"] = _settings.Token,
            ["cashboxId"] = ParseCashboxId(),
            ["payment_method"] = PaymentMethod(receipt.PaymentMethod)
        };
        // Numeric receipt_id when present plus the fiscal sign of the original check.
        var originalReceiptId = ParseOptionalLong(receipt.Fiscal.ReceiptId);
        // Only a positive integer number is sent as receipt_id. A non-numeric id leaves the fiscal
        // sign as the only reference.
        if (originalReceiptId is { } originalReceiptIdNumber) requestBody["receipt_id"] = originalReceiptIdNumber;
        if (!string.IsNullOrWhiteSpace(receipt.Fiscal.FiscalSign)) requestBody["fiscal_sign"] = receipt.Fiscal.FiscalSign;
        // The record deliberately retains POS line identifiers and amounts for auditing, but those
        // identifiers are never part of the external Kost Kassa identity.
        if (partialItems is not null) requestBody["items"] = partialItems;
        JsonElement root;
        // A lost returnReceipt answer is not retried, because the V1 return carries no externalId
        // and cannot be looked up or sent again without risking a second refund.
        try { root = await PostAsync("returnReceipt", requestBody, cancellationToken); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new KostKassaException("Результат returnReceipt неизвестен. SDK V1 не поддерживает externalId для возврата, поэтому автоматический повтор запрещён. Выполните сверку в Кост Касса.", true);
        }
        // The amount in the confirmation is the locally computed amountTiyn, not a value read from
        // the answer.
        return NormalizeReturn(root, operationId, amountTiyn, receipt.Fiscal.ReceiptId, receipt.Fiscal.FiscalSign, returnedItems);
    }

    /// <summary>
    /// Returns only the lower-cased status string; a body without a readable status gives
    /// "unknown".
    /// </summary>
    public async Task<string> ReceiptStatusAsync(string externalId, CancellationToken cancellationToken = default) =>
        (await ReceiptStatusDetailsAsync(externalId, cancellationToken)).Status;

    private async Task<(string Status, JsonElement Body)> ReceiptStatusDetailsAsync(string externalId, CancellationToken cancellationToken)
    {
        // Status is a GET with the token and externalId escaped into the query string instead of a
        // JSON body.
        var path = "getReceiptStatus?token=" + Uri.EscapeDataString(_settings.Token) +
            "&externalId=" + Uri.EscapeDataString(externalId);
        using var response = await _http.GetAsync(path, cancellationToken);
        // A non-JSON or non-2xx answer throws KostKassaException here, which ReconcileReceiptAsync
        // treats as a refused look-up.
        var root = await ReadResponseAsync(response, cancellationToken);
        var status = Text(Child(root, "result"), "status", "unknown");
        // A missing or non-object result, or a missing or null status, becomes "unknown"; the result is lower-cased for comparison.
        return (status.Trim().ToLowerInvariant(), root);
    }

    /// <summary>
    /// Builds one receipt position and must agree with FiscalQuantity, which repeats the same test
    /// to record the quantity the register was given.
    /// </summary>
    private object BuildPosition(OrderLine line)
    {
        var name = line.Modifiers.Count == 0 ? line.ProductName : line.ProductName + " (" + string.Join(", ", line.Modifiers) + ")";
        var realQuantity = line.QuantityMilli / 1000m;
        var finalAmount = line.LineTotalTiyn / 100m;
        var realPrice = line.UnitPriceTiyn / 100m;
        // By default the whole line is one unit priced at its total, so fractional or rounded
        // quantities still add up to the charged amount.
        var quantity = 1m;
        var fiscalPrice = decimal.Round(finalAmount, 2, MidpointRounding.AwayFromZero);
        // Real quantity and unit price are sent only for a whole quantity whose price times
        // quantity equals the total after rounding: 3 × 150.00 = 450.00 is sent as quantity 3 at
        // 150.00, while 0.5 kg at 333.00 is sent as quantity 1 at 166.50.
        var integerQuantityIsExact = realQuantity > 0 && decimal.Truncate(realQuantity) == realQuantity && decimal.Round(realQuantity * decimal.Round(realPrice, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero) == decimal.Round(finalAmount, 2, MidpointRounding.AwayFromZero);
        if (integerQuantityIsExact)
        {
            quantity = realQuantity;
            fiscalPrice = decimal.Round(realPrice, 2, MidpointRounding.AwayFromZero);
        }
        return new { name, unit = line.Unit, quantity, price = fiscalPrice };
    }

    private async Task<JsonElement> PostAsync(string method, object body, CancellationToken cancellationToken)
    {
        // The method name is a relative path under the /api/v1/ base address.
        using var request = new HttpRequestMessage(HttpMethod.Post, method)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, _json), Encoding.UTF8, "application/json")
        };
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadResponseAsync(response, cancellationToken);
    }

    private async Task ExecuteNonIdempotentAsync(string method, object body, CancellationToken cancellationToken)
    {
        try
        {
            var root = await PostAsync(method, body, cancellationToken);
            _ = root.TryGetProperty("result", out _)
                ? root
                : throw new KostKassaException("Кост Касса вернула некорректный результат операции");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new KostKassaException("Результат операции Кост Касса неизвестен. Автоматический повтор запрещён; требуется ручная сверка.", true);
        }
    }

    private static async Task<JsonElement> ReadResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is parsed before the status is checked, so error answers can still report their
        // messages.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(content);
            // Clone detaches the element from the document, which is disposed when this block
            // ends.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new KostKassaException($"Кост Касса вернула не-JSON ответ (HTTP {(int)response.StatusCode})");
        }
        // On a non-2xx status, messages from result.errors are joined. If none are found, the HTTP
        // code is reported instead. A 2xx answer is returned even when it holds errors.
        if (!response.IsSuccessStatusCode)
        {
            var error = ExtractError(root);
            var httpMessage = string.IsNullOrWhiteSpace(error)
                ? $"Кост Касса отклонила запрос (HTTP {(int)response.StatusCode})"
                : error;
            throw new KostKassaException(httpMessage);
        }
        return root;
    }

    /// <summary>
    /// A missing fiscal object reads as not fiscal and not offline, so the status becomes
    /// non_fiscal; a fiscal answer without both a number and a sign throws.
    /// </summary>
    private static KostFiscalConfirmation Normalize(JsonElement root, string externalId, long amountTiyn, IReadOnlyList<OrderLine> lines)
    {
        if (!root.TryGetProperty("result", out var result)) throw new KostKassaException("Кост Касса не вернула объект result");
        var fiscal = result.TryGetProperty("fiscal", out var value) ? value : default;
        var isFiscal = Boolean(fiscal, "is_fiscal");
        var isOffline = Boolean(fiscal, "is_offline");
        var status = isFiscal ? (isOffline ? "fiscalized_offline" : "fiscalized") : "non_fiscal";
        // receiptId at the result level wins. fiscal.receipt_id is read only when that key is
        // missing or neither a string nor a number.
        var receiptId = Text(result, "receiptId", Text(fiscal, "receipt_id"));
        var fiscalSign = Text(fiscal, "sign");
        if (isFiscal && (string.IsNullOrWhiteSpace(receiptId) || string.IsNullOrWhiteSpace(fiscalSign)))
            throw new KostKassaException("Фискальный ответ Кост Касса не содержит номера или признака чека");
        return new KostFiscalConfirmation("kost_kassa", externalId, status, receiptId, fiscalSign, Text(fiscal, "url_check"),
            Text(fiscal, "qr"), isOffline, amountTiyn, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), root, ExtractLineMappings(root, lines));
    }

    /// <summary>
    /// Returns null unless the look-up shows a fiscal receipt with both a number and a sign. Null
    /// sends the caller to its uncertain or non-fiscal branch.
    /// </summary>
    private static KostFiscalConfirmation? NormalizeStatusConfirmation(JsonElement root, string externalId, long amountTiyn, IReadOnlyList<OrderLine> lines, KostFiscalConfirmation? previous)
    {
        if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object) return null;

        // Prefer result.receipt.fiscal and fall back to a flat result.fiscal.
        var receipt = Child(result, "receipt");
        // Falls back to the flat result when result.receipt is missing or not an object.
        if (receipt.ValueKind != JsonValueKind.Object) receipt = result;
        var fiscal = Child(receipt, "fiscal");
        if (fiscal.ValueKind != JsonValueKind.Object) fiscal = Child(result, "fiscal");

        // result.status is the KostKassa receipt lifecycle (`fiscalized[_offline]`, `pending`, …).
        var status = Text(result, "status", Text(receipt, "status")).Trim().ToLowerInvariant();
        // A fiscal status string or a true is_fiscal flag counts as fiscal.
        var isFiscal = IsFiscalStatus(status) || Boolean(fiscal, "is_fiscal");
        if (!isFiscal) return null;
        var isOffline = status is "fiscalized_offline" || Boolean(fiscal, "is_offline");
        var receiptId = Text(receipt, "receiptId", Text(receipt, "receipt_id",
            Text(result, "receiptId", Text(fiscal, "receipt_id", ""))));
        // The sign is searched in the fiscal object first, then under receipt and result. Both
        // chains end in an empty string, which counts as missing.
        var fiscalSign = Text(fiscal, "sign", Text(fiscal, "fiscal_sign",
            Text(receipt, "fiscalSign", Text(result, "fiscalSign", ""))));

        // A "fiscalized" status without the document identity remains unresolved.
        return string.IsNullOrWhiteSpace(receiptId) || string.IsNullOrWhiteSpace(fiscalSign) ? null
            : new KostFiscalConfirmation("kost_kassa", externalId, isOffline ? "fiscalized_offline" : "fiscalized",
                receiptId, fiscalSign, Text(fiscal, "url_check", Text(receipt, "fiscalUrl", "")),
                Text(fiscal, "qr", Text(receipt, "qrData", "")),
                isOffline, amountTiyn, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), root,
                previous?.LineMappings is { Count: > 0 } kept ? kept : ExtractLineMappings(root, lines));
    }

    /// <summary>
    /// Case- and whitespace-insensitive. Null and any other status are not fiscal.
    /// </summary>
    private static bool IsFiscalStatus(string? status)
    {
        var normalized = status?.Trim().ToLowerInvariant();
        return normalized is "fiscalized" or "fiscalized_offline";
    }

    private static KostFiscalReturnConfirmation NormalizeReturn(JsonElement root, string operationId, long amountTiyn, string? originalReceiptId, string? originalFiscalSign, IReadOnlyList<KostFiscalReturnItem> items)
    {
        if (!root.TryGetProperty("result", out var result)) throw new KostKassaException("Кост Касса не вернула результат returnReceipt");
        // Identity is read from result.return_receipt when present, else from result itself. A
        // return without both a number and a sign throws.
        var document = result.TryGetProperty("return_receipt", out var value) ? value : result;
        var receiptId = Text(document, "receipt_id", Text(document, "receiptId"));
        var fiscalSign = Text(document, "fiscal_sign", Text(document, "sign"));
        if (string.IsNullOrWhiteSpace(receiptId) || string.IsNullOrWhiteSpace(fiscalSign))
            throw new KostKassaException("Возврат Кост Касса не содержит номера или фискального признака");
        return new KostFiscalReturnConfirmation("kost_kassa", operationId, "fiscalized", receiptId, fiscalSign,
            Text(document, "url_check"), Text(document, "qr_code", Text(document, "qr")), false, amountTiyn,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), originalReceiptId, originalFiscalSign, items, root);
    }

    /// <summary>
    /// Returns one mapping per receipt line from the first candidate array whose length equals the
    /// line count and whose every element carries a positive posting part id; otherwise it returns
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<FiscalLineMapping> ExtractLineMappings(JsonElement root, IReadOnlyList<OrderLine> lines)
    {
        foreach (var (array, strictMapping) in MappingArrays(root))
        {
            var values = array.EnumerateArray().ToArray();
            if (values.Length != lines.Count) continue;
            var mappings = new List<FiscalLineMapping>(values.Length);
            for (var i = 0; i < values.Length; i++)
            {
                // Arrays without posting part identity are ignored entirely.
                var postingPartId = Long(values[i], "postingPartId",
                    Long(values[i], "posting_part_id", Long(values[i], "posting_id", strictMapping ? Long(values[i], "id") : 0)));
                // One element without an id rejects the whole array, and the next candidate is
                // tried.
                if (postingPartId <= 0) { mappings.Clear(); break; }
                // The stored quantity is what the register was sent, in thousandths: a 2.5 kg line
                // sent as 1 is stored as 1000, three pieces as 3000.
                mappings.Add(new FiscalLineMapping(i, postingPartId, (long)decimal.Round(FiscalQuantity(lines[i]) * 1000m, MidpointRounding.AwayFromZero)));
            }
            if (mappings.Count == lines.Count) return mappings;
        }
        return [];
    }

    /// <summary>
    /// Yields candidates from result, result.receipt and result.fiscal in that order, with the
    /// posting-part arrays of each container before its positions, items or lines.
    /// </summary>
    private static IEnumerable<(JsonElement Array, bool StrictPosting)> MappingArrays(JsonElement root)
    {
        if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object) yield break;
        foreach (var container in new[] { result, Child(result, "receipt"), Child(result, "fiscal") })
        {
            if (container.ValueKind != JsonValueKind.Object) continue;
            foreach (var name in new[] { "postingParts", "posting_parts" })
                if (container.TryGetProperty(name, out var postingParts) && postingParts.ValueKind == JsonValueKind.Array) yield return (postingParts, true);
            foreach (var name in new[] { "positions", "items", "lines" })
                if (container.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array) yield return (array, false);
        }
    }

    /// <summary>
    /// Returns a default (Undefined) element when the source is not an object or lacks the
    /// property, so chained look-ups never throw.
    /// </summary>
    private static JsonElement Child(JsonElement source, string name) =>
        source.ValueKind == JsonValueKind.Object && source.TryGetProperty(name, out var value) ? value : default;

    private static long Long(JsonElement source, string name, long fallback = 0)
    {
        // Every fallback in a chain is evaluated first; the first key present with a usable value
        // wins.
        if (source.ValueKind != JsonValueKind.Object || !source.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        // Numeric identifiers may also arrive as JSON strings.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : fallback;
    }

    /// <summary>
    /// Zero, negative and non-numeric values all give null.
    /// </summary>
    private static long? ParseOptionalLong(string? value) => long.TryParse(value, out var number) && number > 0 ? number : null;

    /// <summary>
    /// Repeats BuildPosition's test: the real quantity for a whole quantity whose rounded price
    /// times quantity equals the rounded total, else 1.
    /// </summary>
    private static decimal FiscalQuantity(OrderLine line)
    {
        var realQuantity = line.QuantityMilli / 1000m;
        var realPrice = decimal.Round(line.UnitPriceTiyn / 100m, 2, MidpointRounding.AwayFromZero);
        var finalAmount = decimal.Round(line.LineTotalTiyn / 100m, 2, MidpointRounding.AwayFromZero);
        return realQuantity > 0 && decimal.Truncate(realQuantity) == realQuantity && decimal.Round(realQuantity * realPrice, 2, MidpointRounding.AwayFromZero) == finalAmount ? realQuantity : 1m;
    }

    /// <summary>
    /// Parsed on each call, so a bad cashbox id fails while the request is built, before anything
    /// is sent.
    /// </summary>
    private int ParseCashboxId() => int.TryParse(_settings.CashboxId, out var id) && id > 0
        ? id
        : throw new KostKassaException("Некорректный ID кассы Кост Касса");

    /// <summary>
    /// Matching is exact and case-sensitive; an unlisted method throws before any request is sent.
    /// </summary>
    private static int PaymentMethod(string method) => method switch
    {
        "cash" => 1,
        "mobile_payment" or "mobile" or "kaspi_qr" or "kaspi" => 5,
        "card" or "bank_card" or "kaspi_pos" => 2,
        _ => throw new KostKassaException($"Способ оплаты «{method}» не поддержан Кост Касса")
    };

    /// <summary>
    /// True only for JSON true, a non-zero integer, or the strings "true", "1" or "yes" in any
    /// case. A missing key, null, false or a fractional number gives false.
    /// </summary>
    private static bool Boolean(JsonElement source, string name)
    {
        if (source.ValueKind != JsonValueKind.Object || !source.TryGetProperty(name, out var value)) return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => value.TryGetInt64(out var number) && number != 0,
            JsonValueKind.String => value.GetString()?.Trim().ToLowerInvariant() is "true" or "1" or "yes",
            _ => false
        };
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 12345 gives "12345". A present empty string is
    /// returned as is rather than replaced by the fallback.
    /// </summary>
    private static string Text(JsonElement source, string name, string fallback = "") =>
        source.ValueKind == JsonValueKind.Object && source.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? fallback,
                JsonValueKind.Number => value.GetRawText(),
                _ => fallback
            }
            : fallback;

    /// <summary>
    /// Reads result.errors[].message, skipping blank messages; any other shape gives an empty
    /// string.
    /// </summary>
    private static string ExtractError(JsonElement root)
    {
        var errors = Child(Child(root, "result"), "errors");
        if (errors.ValueKind != JsonValueKind.Array)
            return "";
        return string.Join("; ", errors.EnumerateArray().Select(error => Text(error, "message")).Where(message => !string.IsNullOrWhiteSpace(message)));
    }

    /// <summary>
    /// Disposes the HttpClient, which disposes the handler only when the constructor created it.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
