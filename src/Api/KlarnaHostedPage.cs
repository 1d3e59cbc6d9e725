namespace Dorvalix.Plugins.Klarna.Api;

/// <summary>
/// A newly created hosted payment page session, with the address to redirect the
/// customer to.
/// </summary>
/// <param name="SessionId">Klarna's session id; never null.</param>
/// <param name="RedirectUrl">The page the customer is sent to; never null.</param>
internal sealed record KlarnaHostedPage(string SessionId, string RedirectUrl);
