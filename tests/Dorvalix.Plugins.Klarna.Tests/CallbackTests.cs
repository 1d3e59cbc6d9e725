/*
 * Checks how the plugin answers Klarna's status callback. The constructor points
 * KlarnaApiStandIn's StatusCallback at two fields, so paying a page in PayAsync leaves the
 * callback's address and body there. DeliverAsync then turns them into the PluginCall the host
 * would make and can swap the query's order or token, the body, the method or the route. The
 * nested Host records each order read the plugin asks for and can be made to fail, which shows
 * whether a callback was acted on. PayAsync must run before DeliverAsync, since both fields start
 * null.
 */
using System.Text;
using System.Web;
using Dorvalix.Plugins.Klarna.Payments;
using Dorvalix.Sdk.Plugins.Endpoints;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Host;
using Klarna.StandIn;

namespace Dorvalix.Plugins.Klarna.Tests;

/// <summary>Klarna's status callback for a payment made through the plugin and paid on the stand-in's page.</summary>
public class CallbackTests
{
    private readonly KlarnaApiStandIn _klarna = new();
    private readonly KlarnaPaymentPlugin _plugin;
    private readonly Host _host = new();
    private Uri _address = null!;
    private byte[] _body = null!;

    public CallbackTests()
    {
        _plugin = Plugin.Create(klarna: _klarna);
        // Only the latest callback is kept; each test pays one page, so that is the one replayed.
        _klarna.StatusCallback = (address, body) =>
        {
            (_address, _body) = (address, body);
            return Task.CompletedTask;
        };
    }

    private async Task PayAsync()
    {
        string session = (await _plugin.CreatePaymentAsync(Plugin.Order("A-2001"), default)).GatewayOrderId;
        await _klarna.PayAsync(session);
    }

    /// <summary>The call the host makes for Klarna's post, with the query's values replaced where given.</summary>
    private Task<PluginReply> DeliverAsync(
        string? body = null, string? order = null, string? token = null,
        PluginRouteMethod method = PluginRouteMethod.Post, string route = "/status")
    {
        var query = HttpUtility.ParseQueryString(_address.Query);
        query["order"] = order ?? query["order"];
        query["token"] = token ?? query["token"];
        return _plugin.HandleAsync(
            new PluginCall(
                PluginArea.Public,
                method,
                route,
                query.AllKeys.ToDictionary(key => key!, key => (IReadOnlyList<string>)[query[key]!]),
                body is null ? _body : Encoding.UTF8.GetBytes(body),
                _host),
            default);
    }

    [Fact]
    public async Task ACallbackAsksTheHostToReadTheOrderOncePerEvent()
    {
        await PayAsync();

        Assert.Equal(200, (await DeliverAsync()).Status);
        Assert.Equal(200, (await DeliverAsync()).Status);

        // Two deliveries of the same event give one read, for hpp-1, the first page id
        // KlarnaApiStandIn hands out.
        Assert.Equal(["hpp-1"], _host.Reads);
    }

    [Fact]
    public async Task ABadCallbackIsRefusedAndTheHostNotAsked()
    {
        await PayAsync();

        Assert.Equal(403, (await DeliverAsync(token: KlarnaCallbackToken.Create())).Status);
        Assert.Equal(403, (await DeliverAsync(order: KlarnaHash.Of("A-9999"))).Status);
        // A session without session_id is malformed (400), while one naming an unknown page is
        // refused (403).
        Assert.Equal(400, (await DeliverAsync(body: """{"event_id":"evt-9","session":{}}""")).Status);
        Assert.Equal(403, (await DeliverAsync(body: """{"event_id":"evt-9","session":{"session_id":"hpp-9"}}""")).Status);
        Assert.Equal(404, (await DeliverAsync(method: PluginRouteMethod.Get)).Status);
        Assert.Equal(404, (await DeliverAsync(route: "/other")).Status);

        Assert.Empty(_host.Reads);
    }

    [Fact]
    public async Task AFailedReadLetsTheSameEventBeDeliveredAgain()
    {
        await PayAsync();
        _host.Fails = true;

        await Assert.ThrowsAsync<IOException>(() => DeliverAsync());
        _host.Fails = false;

        Assert.Equal(200, (await DeliverAsync()).Status);
        // The failed read did not mark the event as handled, so the redelivery reads again.
        Assert.Equal(["hpp-1", "hpp-1"], _host.Reads);
    }

    private sealed class Host : IPluginHostPaymentApi
    {
        public List<string> Reads { get; } = [];

        public bool Fails { get; set; }

        public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
        {
            Reads.Add(gatewayOrderId);
            return Fails ? Task.FromException(new IOException("The host is down.")) : Task.CompletedTask;
        }
    }
}
