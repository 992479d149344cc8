/*
 * Keeps the app's local state as indented JSON files in one per-user folder: bootstrap data,
 * settings, two secrets encrypted with Windows DPAPI for the current user, three pending lists of
 * payments, sales and returns kept by id, and an outbox queue with retry backoff. Every write
 * serializes to a temporary file and then moves it over the target, and every read-modify-write
 * holds one shared semaphore so updates made through the same instance cannot drop each other's
 * changes. Reads take no lock. A missing or unparsable file reads as default, which each caller
 * turns into an empty list, new settings, null or an empty string.
 */
using System.Text.Json;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;
public sealed class LocalStore
{
    /// <summary>
    /// Folder holding every file. It defaults to LocalApplicationData\RennoDex and is created by
    /// the constructor if absent.
    /// </summary>
    private readonly string _root;
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// A single permit that guards every write. It is not reentrant, so code already holding it
    /// calls WriteAtomicUnsafeAsync, because going through WriteAtomicAsync there would wait on
    /// itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public LocalStore(string? root = null) { _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RennoDex"); Directory.CreateDirectory(_root); }
    public async Task SaveBootstrapAsync(Bootstrap data, CancellationToken cancellationToken = default) => await WriteAtomicAsync("bootstrap.json", data, cancellationToken);
    public async Task<Bootstrap?> LoadBootstrapAsync(CancellationToken cancellationToken = default) => await ReadAsync<Bootstrap>("bootstrap.json", cancellationToken);
    public async Task SaveSettingsAsync(AppSettings data, CancellationToken cancellationToken = default) => await WriteAtomicAsync("settings.json", data, cancellationToken);
    /// <summary>
    /// Falls back to a fresh AppSettings when the file is missing or malformed, so callers never
    /// see null.
    /// </summary>
    public async Task<AppSettings> LoadSettingsAsync(CancellationToken cancellationToken = default) => await ReadAsync<AppSettings>("settings.json", cancellationToken) ?? new();
    public async Task SaveKaspiCredentialsAsync(KaspiPosCredentials credentials, CancellationToken cancellationToken = default)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(credentials, _json));
        // The fixed byte string is DPAPI's optional entropy and must match exactly when loading.
        // CurrentUser scope ties the blob to this Windows account, and the result is stored as a
        // Base64 JSON string.
        var protectedRaw = System.Security.Cryptography.ProtectedData.Protect(raw, System.Text.Encoding.UTF8.GetBytes("RennoDex.KaspiSmartPos"), System.Security.Cryptography.DataProtectionScope.CurrentUser);
        await WriteAtomicAsync("kaspi-pos.credentials", Convert.ToBase64String(protectedRaw), cancellationToken);
    }
    public async Task<KaspiPosCredentials?> LoadKaspiCredentialsAsync(CancellationToken cancellationToken = default)
    {
        var value = await ReadAsync<string>("kaspi-pos.credentials", cancellationToken);
        // A missing file, unreadable JSON or a blank value all mean no saved credentials.
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            // A DPAPI failure, such as a blob written by another Windows user or damaged bytes,
            // yields null instead of throwing.
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(value), System.Text.Encoding.UTF8.GetBytes("RennoDex.KaspiSmartPos"), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<KaspiPosCredentials>(raw, _json);
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
    public async Task SavePrintAgentTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(token);
        // Uses a different entropy string than the credentials. A blob from one of the two files
        // will not unprotect under the other's entropy.
        var protectedRaw = System.Security.Cryptography.ProtectedData.Protect(raw, System.Text.Encoding.UTF8.GetBytes("RennoDex.LocalPrintAgent"), System.Security.Cryptography.DataProtectionScope.CurrentUser);
        await WriteAtomicAsync("print-agent.token", Convert.ToBase64String(protectedRaw), cancellationToken);
    }
    public async Task<string> LoadPrintAgentTokenAsync(CancellationToken cancellationToken = default)
    {
        var value = await ReadAsync<string>("print-agent.token", cancellationToken);
        // Absence is reported as an empty string rather than null.
        if (string.IsNullOrWhiteSpace(value)) return "";
        try
        {
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(value), System.Text.Encoding.UTF8.GetBytes("RennoDex.LocalPrintAgent"), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(raw);
        }
        catch (System.Security.Cryptography.CryptographicException) { return ""; }
    }

    public async Task SavePendingKaspiAsync(PendingKaspiPayment payment, CancellationToken cancellationToken = default)
    {
        // The gate is held across both the read and the write, so two concurrent saves cannot each
        // read the old list and overwrite the other's entry.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<PendingKaspiPayment>>("kaspi-pos.pending.json", cancellationToken) ?? [];
            // Works as an upsert: any entry with the same Id is dropped and the new one appended,
            // so a re-saved payment moves to the end of the file. Readers sort by CreatedAt
            // anyway.
            all.RemoveAll(item => item.Id == payment.Id);
            all.Add(payment);
            await WriteAtomicUnsafeAsync("kaspi-pos.pending.json", all, cancellationToken);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Reads without the gate and returns an array snapshot ordered oldest first.
    /// </summary>
    public async Task<IReadOnlyList<PendingKaspiPayment>> PendingKaspiAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync<List<PendingKaspiPayment>>("kaspi-pos.pending.json", cancellationToken) ?? []).OrderBy(item => item.CreatedAt).ToArray();
    public async Task CompletePendingKaspiAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<PendingKaspiPayment>>("kaspi-pos.pending.json", cancellationToken) ?? [];
            // An unknown id leaves the contents unchanged, but the file is still rewritten. No
            // error is raised.
            await WriteAtomicUnsafeAsync("kaspi-pos.pending.json", all.Where(item => item.Id != id).ToList(), cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public Task SavePendingFiscalAsync(PendingFiscalSale sale, CancellationToken cancellationToken = default) =>
        SaveByIdAsync("fiscal.pending.json", sale, item => item.Id, cancellationToken);
    public async Task<IReadOnlyList<PendingFiscalSale>> PendingFiscalAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync<List<PendingFiscalSale>>("fiscal.pending.json", cancellationToken) ?? []).OrderBy(item => item.CreatedAt).ToArray();
    public async Task CompletePendingFiscalAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<PendingFiscalSale>>("fiscal.pending.json", cancellationToken) ?? [];
            await WriteAtomicUnsafeAsync("fiscal.pending.json", all.Where(item => item.Id != id).ToList(), cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public Task SavePendingFiscalReturnAsync(PendingFiscalReturn refund, CancellationToken cancellationToken = default) =>
        SaveByIdAsync("fiscal-returns.pending.json", refund, item => item.Id, cancellationToken);
    public async Task<IReadOnlyList<PendingFiscalReturn>> PendingFiscalReturnsAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync<List<PendingFiscalReturn>>("fiscal-returns.pending.json", cancellationToken) ?? []).OrderBy(item => item.CreatedAt).ToArray();
    public async Task CompletePendingFiscalReturnAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<PendingFiscalReturn>>("fiscal-returns.pending.json", cancellationToken) ?? [];
            await WriteAtomicUnsafeAsync("fiscal-returns.pending.json", all.Where(item => item.Id != id).ToList(), cancellationToken);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Generic form of the upsert used for fiscal sales and returns. The selector's string ids are
    /// compared with ordinal equality.
    /// </summary>
    private async Task SaveByIdAsync<T>(string file, T value, Func<T, string> id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<T>>(file, cancellationToken) ?? [];
            all.RemoveAll(item => id(item) == id(value));
            all.Add(value);
            await WriteAtomicUnsafeAsync(file, all, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The payload is serialized now, so the queue stores JSON text and no reference to the
    /// caller's object.
    /// </summary>
    public async Task EnqueueAsync(object payload, string operationId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<QueuedAction>>("outbox.json", cancellationToken) ?? [];
            // Makes enqueueing idempotent. A repeated operationId is ignored even when the
            // existing entry is flagged for review, and the finally block still releases the gate.
            if (all.Any(item => item.Id == operationId)) return;
            all.Add(new QueuedAction(operationId, JsonSerializer.Serialize(payload, _json), 0, DateTimeOffset.UtcNow, null, "", false));
            await WriteAtomicUnsafeAsync("outbox.json", all, cancellationToken);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Returns only due work: items not flagged for review whose NextAttemptAt is unset or already
    /// passed, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<QueuedAction>> PendingAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync<List<QueuedAction>>("outbox.json", cancellationToken) ?? [])
            .Where(item => !item.RequiresReview && (item.NextAttemptAt is null || item.NextAttemptAt <= DateTimeOffset.UtcNow))
            .OrderBy(item => item.CreatedAt).ToArray();
    /// <summary>
    /// Unlike PendingAsync, this includes items under review or still in backoff.
    /// </summary>
    public async Task<IReadOnlyList<QueuedAction>> AllQueuedAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync<List<QueuedAction>>("outbox.json", cancellationToken) ?? []).OrderBy(item => item.CreatedAt).ToArray();
    public async Task MarkFailedAsync(string id, string error, bool requiresReview, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Each failure raises Attempts by one and keeps at most 500 characters of the error.
            // The delay is 2^min(attempts, 8) seconds: attempt 1 waits 2 s, attempt 3 waits 8 s,
            // and attempts 8 and later wait 256 s, so the 300 s cap is never reached. The tenth
            // failure, or an explicit requiresReview, sets the review flag. Only the explicit flag
            // clears NextAttemptAt.
            var all = (await ReadAsync<List<QueuedAction>>("outbox.json", cancellationToken) ?? [])
                .Select(item => item.Id == id ? item with
                {
                    Attempts = item.Attempts + 1,
                    LastError = error[..Math.Min(error.Length, 500)],
                    RequiresReview = requiresReview || item.Attempts + 1 >= 10,
                    NextAttemptAt = requiresReview ? null : DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, Math.Pow(2, Math.Min(item.Attempts + 1, 8))))
                } : item).ToList();
            // An id not in the queue still causes a rewrite with identical contents.
            await WriteAtomicUnsafeAsync("outbox.json", all, cancellationToken);
        }
        finally { _gate.Release(); }
    }
    public async Task RetryAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<QueuedAction>>("outbox.json", cancellationToken) ?? [];
            // Clears the review flag and error and makes the item due at once. Attempts is not
            // reset, so after ten failures the next failure puts the item straight back under
            // review.
            await WriteAtomicUnsafeAsync("outbox.json", all.Select(item => item.Id == id ? item with { RequiresReview = false, NextAttemptAt = DateTimeOffset.UtcNow, LastError = "" } : item).ToList(), cancellationToken);
        }
        finally { _gate.Release(); }
    }
    public async Task CompleteAsync(string id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAsync<List<QueuedAction>>("outbox.json", cancellationToken) ?? [];
            // Removes the entry outright. A missing id is not an error.
            await WriteAtomicUnsafeAsync("outbox.json", all.Where(item => item.Id != id).ToList(), cancellationToken);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Returns default for a missing file and for JSON that fails to parse, so a corrupt file reads
    /// as empty and is replaced on the next write. I/O errors and cancellation still propagate.
    /// </summary>
    private async Task<T?> ReadAsync<T>(string name, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_root, name);
        if (!File.Exists(path)) return default;
        // Shared for delete, so a writer's move over the file is not refused while it is read outside the gate.
        try { await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return await JsonSerializer.DeserializeAsync<T>(stream, _json, cancellationToken); }
        catch (JsonException) { return default; }
    }
    /// <summary>
    /// Entry point for whole-document writes that do not read first. It takes the gate itself.
    /// </summary>
    private async Task WriteAtomicAsync<T>(string name, T data, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try { await WriteAtomicUnsafeAsync(name, data, cancellationToken); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// The caller must hold the gate. The temporary name is fixed per file, so two unguarded
    /// writers would clobber each other's temp file.
    /// </summary>
    private async Task WriteAtomicUnsafeAsync<T>(string name, T data, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_root, name);
        var temporary = path + ".tmp";
        // File.Create truncates any temp file left by an interrupted write. The stream is closed
        // before the move, so the target only ever switches to a fully written file, and a failure
        // during serialization leaves the previous version in place.
        await using (var stream = File.Create(temporary)) await JsonSerializer.SerializeAsync(stream, data, _json, cancellationToken);
        File.Move(temporary, path, true);
    }
}
