// A stand-in for Klarna's servers: the Payments, Hosted Payment Page and Order Management APIs,
// played in memory as an HttpMessageHandler. It answers only what it is sent, from what it was sent.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Klarna.StandIn;

/// <summary>
/// Plays Klarna's APIs for the requests the plugin sends, with no network. Ids come from a
/// counter for each kind (ps-1, hpp-1, order-1, refund-1, evt-1). A page is paid only through
/// <see cref="PayAsync"/>, the customer's side of the page.
/// </summary>
public sealed class KlarnaApiStandIn : HttpMessageHandler
{
    private static readonly string[] OpenPageStatuses = ["WAITING", "BACK", "IN_PROGRESS"];

    private readonly object _gate = new();
    private readonly Dictionary<string, PaymentSession> _paymentSessions = [];
    private readonly Dictionary<string, Page> _pages = [];
    private readonly Dictionary<string, Order> _orders = [];
    private readonly List<string> _requests = [];
    private readonly Dictionary<string, int> _lastIds = [];

    /// <summary>
    /// Where Klarna's status callback goes: the page's status_update address and the JSON body
    /// posted to it. The host routes it; a page without that address gets no callback.
    /// </summary>
    public Func<Uri, byte[], Task>? StatusCallback { get; set; }

    /// <summary>Every request received, as "METHOD path".</summary>
    public IReadOnlyList<string> Requests
    {
        get
        {
            lock (_gate)
            {
                return [.. _requests];
            }
        }
    }

    /// <summary>
    /// The customer pays on the page, opened with CAPTURE_ORDER: the order is placed and captured in
    /// full, the page is completed and Klarna's status callback is sent.
    /// </summary>
    public async Task PayAsync(string hppSessionId)
    {
        Page page;
        string eventId;
        lock (_gate)
        {
            if (!_pages.TryGetValue(hppSessionId, out page!) || !OpenPageStatuses.Contains(page.Status))
            {
                throw new InvalidOperationException($"No open page '{hppSessionId}' to pay.");
            }

            PaymentSession payment = page.Payment;
            Order order = new(NextId("order"), payment.Currency, payment.Amount, payment.Reference);
            _orders.Add(order.Id, order);
            page.Status = "COMPLETED";
            page.OrderId = order.Id;
            eventId = NextId("evt");
        }

        if (page.StatusUpdate is not null && StatusCallback is { } callback)
        {
            await callback(
                new Uri(page.StatusUpdate),
                JsonSerializer.SerializeToUtf8Bytes(new { event_id = eventId, session = PageBody(page) }));
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        JsonNode? body = request.Content is null
            ? null
            : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        string[] path = request.RequestUri!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

        HttpResponseMessage response;
        lock (_gate)
        {
            _requests.Add(request.Method + " /" + string.Join('/', path));
            // Any Basic credentials with a non-empty parameter are accepted here and never checked
            // against an account, unlike Klarna, which answers 401 for credentials it does not
            // know.
            response = request.Headers.Authorization is { Scheme: "Basic", Parameter.Length: > 0 }
                ? Answer(request, path, body)
                : Error(HttpStatusCode.Unauthorized, "UNAUTHORIZED");
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, string[] path, JsonNode? body)
    {
        string method = request.Method.Method;
        return (method, path) switch
        {
            ("POST", ["payments", "v1", "sessions"]) => CreatePaymentSession(body),
            ("POST", ["hpp", "v1", "sessions"]) => CreatePage(request.RequestUri!, body),
            ("GET", ["hpp", "v1", "sessions", var id]) => _pages.TryGetValue(id, out Page? page)
                ? Json(HttpStatusCode.OK, PageBody(page))
                : Error(HttpStatusCode.NotFound, "NOT_FOUND"),
            ("DELETE", ["hpp", "v1", "sessions", var id]) => DisablePage(id),
            ("GET", ["ordermanagement", "v1", "orders", var id]) => _orders.TryGetValue(id, out Order? order)
                ? Json(HttpStatusCode.OK, OrderBody(order))
                : Error(HttpStatusCode.NotFound, "NOT_FOUND"),
            ("POST", ["ordermanagement", "v1", "orders", var id, "refunds"]) => Refund(id, request, body),
            _ => Error(HttpStatusCode.NotFound, "NOT_FOUND"),
        };
    }

    private HttpResponseMessage CreatePaymentSession(JsonNode? body)
    {
        string? country = (string?)body?["purchase_country"];
        string? currency = (string?)body?["purchase_currency"];
        long? amount = (long?)body?["order_amount"];
        string? reference = (string?)body?["merchant_reference1"];
        // Only these four fields are checked, so a session without order_lines is created here,
        // unlike Klarna's Payments API, which requires order_lines.
        if (country is null || currency is null || amount is not > 0 || reference is null)
        {
            return Error(HttpStatusCode.BadRequest, "BAD_VALUE");
        }

        PaymentSession session = new(NextId("ps"), currency, amount.Value, reference);
        _paymentSessions.Add(session.Id, session);
        return Json(HttpStatusCode.OK, new { session_id = session.Id });
    }

    private HttpResponseMessage CreatePage(Uri requestUri, JsonNode? body)
    {
        // The page is built on a payment session named by its address on this API.
        const string SessionPath = "/payments/v1/sessions/";
        if (!Uri.TryCreate((string?)body?["payment_session_url"], UriKind.Absolute, out Uri? address)
            || !address.AbsolutePath.StartsWith(SessionPath, StringComparison.Ordinal)
            || !_paymentSessions.TryGetValue(Uri.UnescapeDataString(address.AbsolutePath[SessionPath.Length..]), out PaymentSession? payment))
        {
            return Error(HttpStatusCode.BadRequest, "BAD_VALUE");
        }

        Page page = new(NextId("hpp"), payment, (string?)body?["merchant_urls"]?["status_update"]);
        _pages.Add(page.Id, page);
        return Json(HttpStatusCode.Created, new
        {
            session_id = page.Id,
            redirect_url = new Uri(requestUri, "/pay/" + Uri.EscapeDataString(page.Id)).AbsoluteUri,
        });
    }

    private HttpResponseMessage DisablePage(string id)
    {
        if (!_pages.TryGetValue(id, out Page? page))
        {
            return Error(HttpStatusCode.NotFound, "NOT_FOUND");
        }

        if (!OpenPageStatuses.Contains(page.Status))
        {
            return Error(HttpStatusCode.BadRequest, "SESSION_ENDED");
        }

        page.Status = "DISABLED";
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage Refund(string orderId, HttpRequestMessage request, JsonNode? body)
    {
        if (!_orders.TryGetValue(orderId, out Order? order))
        {
            return Error(HttpStatusCode.NotFound, "NOT_FOUND");
        }

        string? key = request.Headers.TryGetValues("Klarna-Idempotency-Key", out var keys) ? keys.First() : null;
        KlarnaRefund? refund = key is null ? null : order.Refunds.Find(r => r.IdempotencyKey == key);
        if (refund is null)
        {
            long? amount = (long?)body?["refunded_amount"];
            if (amount is not > 0)
            {
                return Error(HttpStatusCode.BadRequest, "BAD_VALUE");
            }

            if (amount > order.Amount - order.Refunded)
            {
                return Error(HttpStatusCode.Forbidden, "REFUND_NOT_ALLOWED");
            }

            refund = new KlarnaRefund(NextId("refund"), amount.Value, (string?)body?["reference"], key);
            order.Refunds.Add(refund);
            order.Refunded += refund.Amount;
        }

        HttpResponseMessage created = new(HttpStatusCode.Created);
        created.Headers.Add("Refund-Id", refund.Id);
        return created;
    }

    private string NextId(string prefix)
    {
        int id = _lastIds.GetValueOrDefault(prefix) + 1;
        _lastIds[prefix] = id;
        return prefix + "-" + id;
    }

    private static object PageBody(Page page) => new { session_id = page.Id, status = page.Status, order_id = page.OrderId };

    // An order placed by a page opened with CAPTURE_ORDER is accepted and captured in full.
    private static object OrderBody(Order order) => new
    {
        order_id = order.Id,
        status = "CAPTURED",
        fraud_status = "ACCEPTED",
        order_amount = order.Amount,
        captured_amount = order.Amount,
        refunded_amount = order.Refunded,
        purchase_currency = order.Currency,
        merchant_reference1 = order.Reference,
        refunds = order.Refunds.Select(r => new { refund_id = r.Id, refunded_amount = r.Amount, reference = r.Reference }),
    };

    private static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };

    private static HttpResponseMessage Error(HttpStatusCode status, string code) =>
        Json(status, new { error_code = code, correlation_id = Guid.NewGuid().ToString() });

    private sealed record PaymentSession(string Id, string Currency, long Amount, string Reference);

    private sealed class Page(string id, PaymentSession payment, string? statusUpdate)
    {
        public string Id { get; } = id;
        public PaymentSession Payment { get; } = payment;
        public string? StatusUpdate { get; } = statusUpdate;
        public string Status { get; set; } = "WAITING";
        public string? OrderId { get; set; }
    }

    private sealed class Order(string id, string currency, long amount, string reference)
    {
        public string Id { get; } = id;
        public string Currency { get; } = currency;
        public string Reference { get; } = reference;
        public long Amount { get; } = amount;
        public long Refunded { get; set; }
        public List<KlarnaRefund> Refunds { get; } = [];
    }

    private sealed record KlarnaRefund(string Id, long Amount, string? Reference, string? IdempotencyKey);
}
