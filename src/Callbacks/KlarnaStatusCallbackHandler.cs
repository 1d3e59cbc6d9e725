using Dorvalix.Plugins.Klarna.Api;
using Dorvalix.Plugins.Klarna.Api.Wire;
using Dorvalix.Plugins.Klarna.Payments;
using Dorvalix.Sdk.Plugins.Endpoints;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Host;
using Microsoft.Extensions.Logging;

namespace Dorvalix.Plugins.Klarna.Callbacks;

/// <summary>
/// Serves the endpoint that Klarna calls when an order changes. The order and
/// the token in the link identify and authenticate the order.
/// </summary>
/// <remarks>
/// <para>
/// Klarna does not sign the callback. The caller must therefore hold the secret
/// token that was minted when the order was opened.
/// </para>
/// <para>
/// An unknown order and a wrong token both answer 403 <c>callback_rejected</c>.
/// A guess therefore learns nothing about which orders exist. A session that does
/// not match the order also answers 403, and Klarna is not called. The host is
/// asked to re-read the order only when the order, the token and the session all
/// match, and only once per event id.
/// </para>
/// </remarks>
internal sealed class KlarnaStatusCallbackHandler
{
    /// <summary>
    /// The longest event id accepted.
    /// </summary>
    private const int MaxEventIdLength = 255;

    private const string PlainText = "text/plain; charset=utf-8";
    private const string RejectedCode = "callback_rejected";
    private const string InvalidBodyCode = "callback_invalid";
    private const string UnknownRouteCode = "route_not_found";

    private readonly KlarnaPaymentRecords _records;
    private readonly ILogger _logger;

    /// <summary>
    /// Creates the handler over the order records.
    /// </summary>
    /// <param name="records">The order records; never null.</param>
    /// <param name="logger">Where to write diagnostics; never null.</param>
    public KlarnaStatusCallbackHandler(KlarnaPaymentRecords records, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(logger);

        _records = records;
        _logger = logger;
    }

    /// <summary>
    /// Serves the callback. Answers 200 with no body once the event has been
    /// recorded and, where the host supports it, a fresh read of the order has
    /// been requested.
    /// </summary>
    /// <param name="call">The call the gateway made; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Anything but a POST to /status in the public area answers 404 before any record is read,
        // so other routes never reach the order lookup.
        if (call.Area != PluginArea.Public
            || call.Method != PluginRouteMethod.Post
            || !string.Equals(call.Route, KlarnaSessionFactory.StatusCallbackRoute, StringComparison.Ordinal))
        {
            return PluginReply.Problem(404, UnknownRouteCode);
        }

        // The order is looked up before the token is judged. A missing order and a wrong token
        // then fall into the same refusal below.
        KlarnaPaymentRecord? record = await _records.FindByOrderHashAsync(
            Single(call, KlarnaSessionFactory.OrderQueryName),
            ct).ConfigureAwait(false);

        // A token given twice counts as absent, just as a repeated order does, because Single
        // returns null for it.
        string? presented = Single(call, KlarnaSessionFactory.TokenQueryName);
        if (record?.CallbackTokenHash is null
            || !KlarnaCallbackToken.IsWellFormed(presented)
            || presented is null
            || !KlarnaHash.Matches(presented, record.CallbackTokenHash))
        {
            // One indistinguishable refusal, whatever the reason: an unknown
            // order and a wrong token must not be told apart.
            _logger.LogWarning("Klarna status callback refused: unknown order or wrong token");

            return PluginReply.Problem(403, RejectedCode);
        }

        KlarnaStatusCallbackBody? body = ReadBody(call.Body);

        // The body is read only after the token has been proved. A missing session id, or an event
        // id that is blank or longer than 255 characters, answers 400, not 403.
        if (body?.Session?.SessionId is null
            || string.IsNullOrWhiteSpace(body.EventId)
            || body.EventId.Length > MaxEventIdLength)
        {
            return PluginReply.Problem(400, InvalidBodyCode);
        }

        // Ordinal comparison, so a session id that differs only in case is refused. No event id
        // has been marked yet, so a refused call does not use one up.
        if (!string.Equals(body.Session.SessionId, record.HppSessionId, StringComparison.Ordinal))
        {
            // The token identifies the order; the session belongs to it too.
            _logger.LogWarning("Klarna status callback refused: the session does not match the order");

            return PluginReply.Problem(403, RejectedCode);
        }

        // The event is marked before the host is asked. A repeated event id, or a host without the
        // payment API, skips the read and still answers 200.
        if (await _records.MarkEventOnceAsync(body.EventId, ct).ConfigureAwait(false)
            && call.Host is IPluginHostPaymentApi host)
        {
            try
            {
                await host.RequestOrderReadAsync(record.HppSessionId, ct)
                    .ConfigureAwait(false);
            }
            catch
            {
                // CancellationToken.None lets the mark be released even when the request was
                // abandoned. Otherwise a resend of the same event would count as a duplicate, and
                // the read would never be requested.
                await _records.ForgetEventAsync(body.EventId, CancellationToken.None)
                    .ConfigureAwait(false);

                // The failure reaches the caller instead of a 200, and the event id is free again
                // for the next delivery.
                throw;
            }
        }

        return PluginReply.Raw(200, ReadOnlyMemory<byte>.Empty, PlainText);
    }

    /// <summary>The only occurrence of a query name, or null.</summary>
    private static string? Single(PluginCall call, string name)
    {
        // Absent, or given two or more times, yields null.
        return call.Query.TryGetValue(name, out IReadOnlyList<string>? values)
            && values.Count == 1
                ? values[0]
                : null;
    }

    /// <summary>
    /// The parsed body, or null when there is none that parses. A body with an
    /// unexpected shape is answered as invalid, not refused as unauthorised,
    /// because the caller has already proved the token.
    /// </summary>
    private static KlarnaStatusCallbackBody? ReadBody(ReadOnlyMemory<byte> body)
    {
        // An empty body gives null, which the handler answers with 400.
        if (body.IsEmpty)
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<KlarnaStatusCallbackBody>(
                body.Span,
                KlarnaJson.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON, or nesting deeper than KlarnaJson's limit of 16, also gives null and
            // a 400.
            return null;
        }
    }
}
