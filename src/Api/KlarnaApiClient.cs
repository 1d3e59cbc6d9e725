using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dorvalix.Plugins.Klarna.Api.Wire;
using Dorvalix.Plugins.Klarna.Configuration;
using Dorvalix.Sdk.Plugins.Http;

namespace Dorvalix.Plugins.Klarna.Api;

/// <summary>
/// Calls Klarna's HTTP APIs.
/// </summary>
/// <remarks>
/// Every id that goes into a path is escaped as a single segment. An idempotency
/// key is sent as a header.
/// </remarks>
internal sealed class KlarnaApiClient
{
    /// <summary>The longest time one call and the reading of its answer may take.</summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

    /// <summary>A session or an order is a few kilobytes; this is far more.</summary>
    private const int MaxBodyBytes = 256 * 1024;

    /// <summary>The longest id accepted.</summary>
    private const int MaxIdLength = 255;

    private const string IdempotencyHeader = "Klarna-Idempotency-Key";
    private const string RefundIdHeader = "Refund-Id";

    private const string UserAgent = "Dorvalix-Klarna-Plugin/1.0";

    private readonly IHttpClientFactory _clients;
    private readonly Uri _origin;
    private readonly AuthenticationHeaderValue _authorization;
    private readonly PluginHttp _http;

    /// <summary>
    /// Creates a client.
    /// </summary>
    /// <param name="clients">Supplies the named client; never null.</param>
    /// <param name="origin">The region origin the requests are sent to; never null.</param>
    /// <param name="settings">Supplies the API user's credentials; never null.</param>
    /// <param name="timeProvider">Time to use; never null.</param>
    public KlarnaApiClient(IHttpClientFactory clients, Uri origin, KlarnaSettings settings, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _clients = clients;
        _origin = origin;
        _http = new PluginHttp(timeProvider);

        // Basic authentication with the API user's own credentials.
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Username + ":" + settings.Password));
        _authorization = new AuthenticationHeaderValue("Basic", encoded);
    }

    /// <summary>
    /// The absolute address of a payment session.
    /// </summary>
    /// <param name="sessionId">The session id; never null.</param>
    public string PaymentSessionAddress(string sessionId)
    {
        return new Uri(_origin, "payments/v1/sessions/" + Segment(sessionId)).AbsoluteUri;
    }

    /// <summary>
    /// Creates a Payments API session and returns its id.
    /// </summary>
    /// <param name="body">The customer, the order, and the callback options; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    public async Task<string> CreatePaymentSessionAsync(KlarnaPaymentSessionCreate body, CancellationToken ct)
    {
        KlarnaResponse response = await SendAsync(HttpMethod.Post, "payments/v1/sessions", body, null, ct)
            .ConfigureAwait(false);

        KlarnaPaymentSessionCreated created = ReadSuccess<KlarnaPaymentSessionCreated>(
            response,
            "create payment session");

        // A blank id, an id longer than 255 characters or an id with a control character is
        // treated as an unusable answer, even on a 2xx.
        return RequireId(created.SessionId, "create payment session");
    }

    /// <summary>
    /// Creates a hosted payment page session and returns its id and the address
    /// the customer is sent to.
    /// </summary>
    /// <param name="body">The payment session, the page options, and the merchant URLs; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    public async Task<KlarnaHostedPage> CreateHppSessionAsync(KlarnaHppSessionCreate body, CancellationToken ct)
    {
        KlarnaResponse response = await SendAsync(HttpMethod.Post, "hpp/v1/sessions", body, null, ct)
            .ConfigureAwait(false);

        KlarnaHppSessionCreated created = ReadSuccess<KlarnaHppSessionCreated>(
            response,
            "create hosted payment page session");

        string id = RequireId(created.SessionId, "create hosted payment page session");

        string? redirect = created.RedirectUrl;

        if (redirect is null || !KlarnaAddress.IsHttps(redirect))
        {
            // Klarna has answered in a shape the plugin does not accept. An
            // unchecked address is never handed to a customer.
            throw new KlarnaApiException("create hosted payment page session", null, null, null);
        }

        return new KlarnaHostedPage(id, redirect);
    }

    /// <summary>
    /// Reads a hosted payment page session.
    /// </summary>
    /// <param name="sessionId">The session id; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    /// <returns>The session, or null when Klarna does not recognise the id.</returns>
    public async Task<KlarnaHppSession?> GetHppSessionAsync(string sessionId, CancellationToken ct)
    {
        string path = "hpp/v1/sessions/" + Segment(sessionId);

        KlarnaResponse response = await SendAsync(HttpMethod.Get, path, null, null, ct).ConfigureAwait(false);

        // Only 404 maps to null. Every other non-2xx status throws through ReadSuccess.
        return response.Status is HttpStatusCode.NotFound
            ? null
            : ReadSuccess<KlarnaHppSession>(response, "read hosted payment page session");
    }

    /// <summary>
    /// Disables a hosted payment page session so that it can no longer take a
    /// payment.
    /// </summary>
    /// <param name="sessionId">The session id; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    /// <returns>True when Klarna held the session; false when Klarna does not recognise it.</returns>
    public async Task<bool> DisableHppSessionAsync(string sessionId, CancellationToken ct)
    {
        string path = "hpp/v1/sessions/" + Segment(sessionId);

        KlarnaResponse response = await SendAsync(HttpMethod.Delete, path, null, null, ct).ConfigureAwait(false);

        // A session Klarna does not know is reported as false rather than thrown, so disabling it
        // again does not fail.
        if (response.Status is HttpStatusCode.NotFound)
        {
            return false;
        }

        EnsureSuccess(response, "disable hosted payment page session");

        return true;
    }

    /// <summary>
    /// Reads an order.
    /// </summary>
    /// <param name="orderId">The order id; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    /// <returns>The order, or null when Klarna does not recognise the id.</returns>
    public async Task<KlarnaOrder?> GetOrderAsync(string orderId, CancellationToken ct)
    {
        string path = "ordermanagement/v1/orders/" + Segment(orderId);

        KlarnaResponse response = await SendAsync(HttpMethod.Get, path, null, null, ct).ConfigureAwait(false);

        return response.Status is HttpStatusCode.NotFound
            ? null
            : ReadSuccess<KlarnaOrder>(response, "read order");
    }

    /// <summary>
    /// Refunds part of an order. Returns the refund id from Klarna's response
    /// header, or null when the header is absent.
    /// </summary>
    /// <param name="orderId">The order id; never null.</param>
    /// <param name="body">The amount and reference; never null.</param>
    /// <param name="idempotencyKey">A key that makes a retry resolve to this refund; never null.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    public async Task<string?> CreateRefundAsync(string orderId, KlarnaRefundCreate body, string idempotencyKey, CancellationToken ct)
    {
        string path = "ordermanagement/v1/orders/" + Segment(orderId) + "/refunds";

        KlarnaResponse response = await SendAsync(HttpMethod.Post, path, body, idempotencyKey, ct)
            .ConfigureAwait(false);

        EnsureSuccess(response, "refund order");

        // This may be null even after a successful refund, when Klarna sent no Refund-Id header.
        return response.RefundId;
    }

    /// <summary>
    /// Escapes an id as a single path segment. An id that is blank, too long or
    /// holds a control character is refused.
    /// </summary>
    private static string Segment(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        // Uri.EscapeDataString escapes '/', so an id cannot add path segments. For example, "a/b"
        // becomes "a%2Fb".
        if (id.Length > MaxIdLength || id.Any(char.IsControl))
        {
            throw new ArgumentException("The Klarna id is not valid.", nameof(id));
        }

        return Uri.EscapeDataString(id);
    }

    /// <summary>Returns the id, or throws when Klarna did not give a usable one.</summary>
    private static string RequireId(string? id, string operation)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > MaxIdLength || id.Any(char.IsControl))
        {
            throw new KlarnaApiException(operation, null, null, null);
        }

        return id;
    }

    /// <summary>
    /// Returns when the call succeeded. Otherwise throws an exception that names
    /// the status and Klarna's error details.
    /// </summary>
    private static void EnsureSuccess(KlarnaResponse response, string operation)
    {
        if (response.IsSuccess)
        {
            return;
        }

        KlarnaErrorMessage? message = null;

        try
        {
            // An empty or unparsable error body leaves the details null. The exception still
            // carries the status.
            message = response.Body.Length is 0
                ? null
                : JsonSerializer.Deserialize<KlarnaErrorMessage>(response.Body, KlarnaJson.Options);
        }
        catch (JsonException)
        {
            message = null;
        }

        throw new KlarnaApiException(operation, response.Status, message?.ErrorCode, message?.CorrelationId);
    }

    /// <summary>
    /// Returns the body as the caller reads it, or throws when the call did not
    /// succeed or the body does not match the shape this plugin names.
    /// </summary>
    private static T ReadSuccess<T>(KlarnaResponse response, string operation)
        where T : class
    {
        EnsureSuccess(response, operation);

        try
        {
            T? value = JsonSerializer.Deserialize<T>(response.Body, KlarnaJson.Options);

            // A body of the JSON literal null deserialises to null and is treated like an
            // unreadable body.
            if (value is null)
            {
                throw new KlarnaApiException(operation, null, null, null);
            }

            return value;
        }
        catch (JsonException)
        {
            // Klarna answered, but with something this plugin does not name.
            throw new KlarnaApiException(operation, null, null, null);
        }
    }

    /// <summary>
    /// Sends one request and reads the bounded answer.
    /// </summary>
    /// <param name="method">The HTTP method; never null.</param>
    /// <param name="path">The path, relative to the origin; never null.</param>
    /// <param name="body">The JSON body to serialise, or null for none.</param>
    /// <param name="idempotencyKey">The idempotency key to send, or null for none.</param>
    /// <param name="ct">Stops the wait when the request is abandoned.</param>
    private async Task<KlarnaResponse> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // Same resolution rule as in PaymentSessionAddress: the origin must end with '/' to keep
        // its path.
        Uri uri = new(_origin, path);

        using HttpRequestMessage request = new(method, uri);

        // The credentials travel on each request.
        request.Headers.Authorization = _authorization;
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd(UserAgent);

        if (idempotencyKey is not null)
        {
            // Added without validation, so the key is sent exactly as given.
            request.Headers.TryAddWithoutValidation(IdempotencyHeader, idempotencyKey);
        }

        if (body is not null)
        {
            // The body is serialised as its runtime type, so the JsonPropertyName names of that
            // class are the ones written.
            request.Content = JsonContent.Create(body, body.GetType(), options: KlarnaJson.Options);
        }

        using HttpClient client = _clients.CreateClient("klarna");

        using HttpResponseMessage response = await _http
            .SendAsync(client, request, CallTimeout, ct)
            .ConfigureAwait(false);

        // The answer's final host is checked against the origin before any of its body is read.
        PluginHttp.EnsureFinalHost(response, _origin);

        // At most 256 * 1024 = 262,144 bytes are read.
        byte[] bytes = await _http
            .ReadBoundedAsync(response, MaxBodyBytes, CallTimeout, ct)
            .ConfigureAwait(false);

        // Only the first Refund-Id value is kept.
        return new KlarnaResponse(
            response.StatusCode,
            bytes,
            response.Headers.TryGetValues(RefundIdHeader, out IEnumerable<string>? values)
                ? values.FirstOrDefault()
                : null);
    }
}
