using Dorvalix.Sdk.Plugins.Store;
using System.Text.Json;

namespace Dorvalix.Plugins.Klarna.Payments;

/// <summary>
/// Finds a Klarna order again by the identifiers Dorvalix and Klarna hand
/// back. The record is kept as a JSON document under its session; the order
/// number points at that session. The identifiers themselves are hashed, so
/// the plugin store holds no order data in plain sight as keys.
/// </summary>
internal sealed class KlarnaPaymentRecords(IPluginStore store)
{
    private const string SessionPrefix = "hpp:";
    private const string OrderPrefix = "ord:";
    private const string EventPrefix = "evt:";

    private readonly IPluginStore store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>
    /// How long a record is kept where the store can expire it.
    /// </summary>
    public static readonly TimeSpan TimeToLive = TimeSpan.FromDays(30);

    /// <summary>
    /// How long a seen notification is remembered where the store can expire
    /// it.
    /// </summary>
    private static readonly TimeSpan EventTimeToLive = TimeSpan.FromDays(1);

    /// <summary>
    /// Stores the record under its session, and the session under the order
    /// number.
    /// </summary>
    public async Task SaveAsync(KlarnaPaymentRecord record, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(record);

        // The record is written before the order pointer, so a pointer never names a session with
        // no record. If the second write fails, the record can still be found by its session.
        await WriteAsync(
            SessionKey(record.HppSessionId),
            JsonSerializer.Serialize(record),
            TimeToLive,
            ct);

        // The pointer holds the raw session identifier, not its hash. FindBySessionAsync hashes it
        // again to reach the record.
        await WriteAsync(OrderKey(record.OrderNumber), record.HppSessionId, TimeToLive, ct);
    }

    /// <summary>
    /// Finds the record behind a Klarna Hosted Payment Page session, or
    /// <see langword="null"/> when there is none.
    /// </summary>
    public async Task<KlarnaPaymentRecord?> FindBySessionAsync(
        string hppSessionId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hppSessionId);

        // Each key is a prefix plus the hash of the identifier, so the same identifier under two
        // prefixes never collides.
        var value = await store.GetAsync(SessionKey(hppSessionId), ct);
        if (value is null)
        {
            return null;
        }

        try
        {
            var record = JsonSerializer.Deserialize<KlarnaPaymentRecord>(value);

            // Anything that is not a record with an identifier is as good as
            // no record.
            return record is not null
                && string.Equals(record.HppSessionId, hppSessionId, StringComparison.Ordinal)
                ? record
                : null;
        }
        catch (JsonException)
        {
            // A stored value that no longer parses reads as no record rather than failing the
            // lookup.
            return null;
        }
    }

    /// <summary>
    /// Finds the record behind an order number, or <see langword="null"/>
    /// when there is none.
    /// </summary>
    public Task<KlarnaPaymentRecord?> FindByOrderNumberAsync(
        string orderNumber,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(orderNumber);

        return FindByOrderHashAsync(KlarnaHash.Of(orderNumber), ct);
    }

    /// <summary>
    /// Finds the record behind the hashed order number a Klarna notification
    /// address carries.
    /// </summary>
    public async Task<KlarnaPaymentRecord?> FindByOrderHashAsync(
        string? orderHash,
        CancellationToken ct)
    {
        // The hash arrives from a query string. Anything KlarnaHash.IsHash turns down is refused
        // before it reaches the store.
        if (!KlarnaHash.IsHash(orderHash))
        {
            return null;
        }

        // The value is already a hash, so it is joined to the prefix as it stands. OrderKey would
        // hash it a second time and find nothing.
        var hppSessionId = await store.GetAsync(OrderPrefix + orderHash, ct);
        if (string.IsNullOrWhiteSpace(hppSessionId))
        {
            return null;
        }

        var record = await FindBySessionAsync(hppSessionId, ct);

        // The pointer only counts while the record it points at still is
        // that order's.
        return record is not null
            && string.Equals(KlarnaHash.Of(record.OrderNumber), orderHash, StringComparison.Ordinal)
                ? record
                : null;
    }

    /// <summary>
    /// Records that a notification arrived, and says so once per identifier.
    /// A repeat says <see langword="false"/>.
    /// </summary>
    public async Task<bool> MarkEventOnceAsync(string eventId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);

        var key = EventPrefix + KlarnaHash.Of(eventId);

        if (store is IPluginStoreAdvanced advanced)
        {
            // Presence is tested and the mark written in one store call. The mark expires after a
            // day, after which a redelivery counts as new.
            return await advanced.SetIfAbsentAsync(key, "1", EventTimeToLive, ct);
        }

        // Check-then-act, so two concurrent requests can both take the
        // notification. That is the price of a store without the operation.
        if (await store.GetAsync(key, ct) is not null)
        {
            return false;
        }

        // Written without a time limit, so on this path the mark stays until ForgetEventAsync
        // removes it.
        await store.SetAsync(key, "1", ct);
        return true;
    }

    /// <summary>
    /// Forgets that an identifier was seen, so a rejected notification does
    /// not lock the order out of its redelivery.
    /// </summary>
    public async Task ForgetEventAsync(string eventId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);

        await store.RemoveAsync(EventPrefix + KlarnaHash.Of(eventId), ct);
    }

    private static string SessionKey(string hppSessionId) => SessionPrefix + KlarnaHash.Of(hppSessionId);

    private static string OrderKey(string orderNumber) => OrderPrefix + KlarnaHash.Of(orderNumber);

    private Task WriteAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        // A store that cannot expire a key keeps it without a time limit.
        return store is IPluginStoreAdvanced advanced
            ? advanced.SetAsync(key, value, timeToLive, ct)
            : store.SetAsync(key, value, ct);
    }
}
