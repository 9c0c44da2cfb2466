// Stands in for the outside services jalsaTix signs in and pays through, which no one can run here:
//  - the jalsaTix account, subscription and payment API (the app's ApiBaseUrl): /api/auth/...
//    (the paths listed atop 004's AccountApiClient), /api/login, /api/logout, /api/subscriptions,
//    /api/subscription(/sync), /api/payment/tbank/...;
//  - the OAuth hosts VK ID (/authorize, /oauth2/auth, /oauth2/user_info, /oauth2/logout) and
//    Google (/o/oauth2/v2/auth, /token, /oauth2/v3/userinfo).
// Accounts, sessions and orders live in memory. Nothing is mailed: each confirmation code is
// printed on the console ("[mail] to ADDRESS: PURPOSE code NNNNNN"). Nothing is paid: an order's
// status is pending, then failed after PendingSeconds, unless a test marks it paid with
// POST /test/orders/{orderId}/paid. A new account has no subscription; only a paid order gives one.
// The OAuth authorize pages sign in at once, as the address in ?email= (VK) or ?login_hint=
// (Google), and redirect to redirect_uri with a code.
// Start: ApiServer --urls http://127.0.0.1:PORT [--AccessTokenSeconds N] [--PendingSeconds N]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using ApiServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();
var S = new Store();
if (int.TryParse(app.Configuration["AccessTokenSeconds"], out var accessSeconds)) S.AccessLifetime = TimeSpan.FromSeconds(accessSeconds);
if (int.TryParse(app.Configuration["PendingSeconds"], out var pendingSeconds)) S.PendingPayment = TimeSpan.FromSeconds(pendingSeconds);

IResult Err(int status, string code, string message, int? retryAfterSeconds = null, int? attemptsLeft = null,
    string[]? violations = null, string? reason = null, string[]? methods = null) =>
    Results.Json(new { code, message, retryAfterSeconds, attemptsLeft, violations, reason, methods }, statusCode: status);

IResult Unauthorized(string code) => Err(401, code, code switch
{
    "access_token_expired" => "The access token has expired.",
    "session_expired" => "The session has expired.",
    "session_revoked" => "The session was ended.",
    "identity_unlinked" => "This login method is no longer linked to an account.",
    _ => "The token is not valid.",
});

// The caller: a jalsaTix session, or a VK ID / Google token this server issued (X-Auth-Provider).
Caller Who(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    var provider = req.Headers["X-Auth-Provider"].ToString();
    var now = DateTime.UtcNow;
    if (token == "") return new(null, null, null, "invalid_token");
    if (provider is "" or "jalsatix")
    {
        var s = S.Sessions.FirstOrDefault(x => x.Access == token);
        if (s is null) return new(null, null, null, "invalid_token");
        if (s.Revoked) return new(null, s, null, "session_revoked");
        if (now >= s.SessionExp) return new(null, s, null, "session_expired");
        if (now >= s.AccessExp) return new(null, s, null, "access_token_expired");
        var u = S.Users[s.UserId];
        return u.Methods.Any(m => m.Kind == s.Method) ? new(u, s, null, null) : new(null, s, null, "identity_unlinked");
    }
    if (S.ExtAccess.TryGetValue(token, out var ext) && ext.Who.Provider == provider && ext.Expires > now)
    {
        var u = S.ByMethod(provider, ext.Who.Subject);
        return u is not null ? new(u, null, ext, null)
            : new(null, null, ext, S.Unlinked.Contains(provider + ":" + ext.Who.Subject) ? "identity_unlinked" : "account_not_found");
    }
    return new(null, null, null, "invalid_token");
}

// Runs a handler for a signed-in caller, under the state lock.
IResult Authed(HttpRequest req, Func<Caller, User, IResult> handler)
{
    lock (S.Gate)
    {
        var c = Who(req);
        return c.User is null ? Unauthorized(c.Error!) : handler(c, c.User);
    }
}

IResult Locked(Func<IResult> handler) { lock (S.Gate) return handler(); }

IResult? BadEmail(string? email) =>
    email is null || email.Length > 254 || email.IndexOf('@') < 1 || !email[(email.IndexOf('@') + 1)..].Contains('.')
        ? Err(400, "invalid_email", "The e-mail address is not valid.", reason: email?.Length > 254 ? "too_long" : null)
        : null;

IResult? BadPassword(string? password, string? email)
{
    var v = new List<string>();
    if (password is null || password.Length < 8) v.Add("too_short");
    else if (password.Length > 128) v.Add("too_long");
    if (password is not null && string.Equals(password, email, StringComparison.OrdinalIgnoreCase)) v.Add("matches_email");
    return v.Count > 0 ? Err(400, "password_policy_violation", "The password does not meet the policy.", violations: v.ToArray()) : null;
}

IResult? BadCode(MailCode? c, string? code)
{
    if (c is null) return Err(400, "code_expired", "No code is pending.");
    if (code is not { Length: 6 } || !code.All(char.IsAsciiDigit)) return Err(400, "invalid_code_format", "The code has six digits.");
    if (DateTime.UtcNow > c.Expires) return Err(400, "code_expired", "The code has expired.");
    if (c.AttemptsLeft <= 0) return Err(400, "code_attempts_exhausted", "Too many wrong codes.");
    if (c.Value == code) return null;
    return --c.AttemptsLeft == 0 ? Err(400, "code_attempts_exhausted", "Too many wrong codes.")
        : Err(400, "invalid_code", "The code is wrong.", attemptsLeft: c.AttemptsLeft);
}

IResult? TooSoon(MailCode? c) => c is not null && DateTime.UtcNow < c.ResendAt
    ? Err(429, "too_many_requests", "A code was sent recently.", retryAfterSeconds: (int)Math.Ceiling((c.ResendAt - DateTime.UtcNow).TotalSeconds))
    : null;

IResult Sent() => Results.Json(new { resendAvailableInSeconds = (int)Store.ResendDelay.TotalSeconds });

IResult SignedIn(User u, string method) => Results.Json(new
{
    session = Store.Tokens(S.NewSession(u, method)),
    linkSuggestion = !u.SuggestionDismissed && u.Methods.All(m => m.Kind != "vkid") ? new { provider = "vkid" } : null,
});

string[] ReauthMethods(User u) => u.Methods.SelectMany(m => m.Kind switch
{
    "email" => u.PasswordHash is null ? new[] { "email_code" } : new[] { "password", "email_code" },
    "vkid" => new[] { "vkid" },
    _ => Array.Empty<string>(),
}).ToArray();

// A sensitive change needs a sign-in within the last minutes or a fresh X-Reauth-Token.
bool Recent(HttpRequest req, Caller c, User u)
{
    var t = req.Headers["X-Reauth-Token"].ToString();
    if (t != "" && S.ReauthTokens.TryGetValue(t, out var r) && r.UserId == u.Id && r.Expires > DateTime.UtcNow) return true;
    return DateTime.UtcNow - (c.Session?.AuthAt ?? c.Ext?.IssuedAt ?? DateTime.MinValue) < Store.ReauthWindow;
}

IResult ReauthRequired(User u) => Err(403, "reauthentication_required", "Confirm it is you.", methods: ReauthMethods(u));

// Adds a login method to an account, or asks for a merge when another account holds it.
IResult Attach(User target, LoginMethod method, Action? onLinked = null)
{
    var owner = S.ByMethod(method.Kind, method.Subject);
    if (owner is not null && owner.Id != target.Id)
        return Results.Json(new { result = "merge_required", merge = S.MergeSummary(S.NewMerge(target.Id, owner.Id)) });
    if (owner is null) target.Methods.Add(method);
    S.Unlinked.Remove(method.Kind + ":" + method.Subject);
    onLinked?.Invoke();
    return Results.Json(new { result = "linked", account = new { userId = target.Id, email = target.Email } });
}

Identity? VkOf(string? accessToken) =>
    accessToken is not null && S.ExtAccess.TryGetValue(accessToken, out var t) && t.Who.Provider == "vkid" && t.Expires > DateTime.UtcNow ? t.Who : null;

// ---- account API: e-mail sign-in ----
app.MapGet("/api/auth/availability", () => Results.Json(new
{
    emailAuthEnabled = true, registrationEnabled = true, linkingEnabled = true, loginEmailChangeEnabled = false,
}));

app.MapPost("/api/auth/register", (Body b) => Locked(() =>
{
    var email = b.Email?.Trim().ToLowerInvariant();
    if (BadEmail(email) is { } e) return e;
    if (!b.Consent) return Err(400, "consent_required", "Consent is required.");
    if (BadPassword(b.Password, email) is { } p) return p;
    if (S.ByMethod("email", email!) is not null) return Err(409, "email_already_registered", "An account with this e-mail already exists.");
    if (TooSoon(S.Registrations.GetValueOrDefault(email!)) is { } t) return t;
    var code = Store.Mail(email!, "registration");
    code.Payload = Store.Hash(b.Password!);
    S.Registrations[email!] = code;
    return Sent();
}));

app.MapPost("/api/auth/register/resend", (Body b) => Locked(() =>
{
    var email = b.Email?.Trim().ToLowerInvariant() ?? "";
    if (!S.Registrations.TryGetValue(email, out var code)) return Err(404, "registration_not_found", "No registration is waiting for this address.");
    if (TooSoon(code) is { } t) return t;
    Store.Mail(email, "registration", code);
    return Sent();
}));

app.MapPost("/api/auth/register/confirm", (Body b) => Locked(() =>
{
    var email = b.Email?.Trim().ToLowerInvariant() ?? "";
    var code = S.Registrations.GetValueOrDefault(email);
    if (BadCode(code, b.Code) is { } e) return e;
    S.Registrations.Remove(email);
    var user = new User { PasswordHash = code!.Payload };
    user.Methods.Add(new LoginMethod { Kind = "email", Subject = email });
    S.Users[user.Id] = user;
    return SignedIn(user, "email");
}));

app.MapPost("/api/auth/login", (Body b) => Locked(() =>
{
    var user = S.ByMethod("email", b.Email?.Trim() ?? "");
    return user is not null && Store.Verify(user.PasswordHash, b.Password)
        ? SignedIn(user, "email")
        : Err(401, "invalid_credentials", "Wrong e-mail or password.");
}));

app.MapPost("/api/auth/password-reset", (Body b) => Locked(() =>
{
    var email = b.Email?.Trim().ToLowerInvariant();
    if (BadEmail(email) is { } e) return e;
    if (TooSoon(S.Resets.GetValueOrDefault(email!)) is { } t) return t;
    // An unknown address gets the same answer, so the reply does not tell who has an account.
    if (S.ByMethod("email", email!) is not null) S.Resets[email!] = Store.Mail(email!, "password reset", S.Resets.GetValueOrDefault(email!));
    return Sent();
}));

app.MapPost("/api/auth/password-reset/confirm", (Body b) => Locked(() =>
{
    var email = b.Email?.Trim().ToLowerInvariant() ?? "";
    var code = S.Resets.GetValueOrDefault(email);
    if (BadCode(code, b.Code) is { } e) return e;
    if (BadPassword(b.NewPassword, email) is { } p) return p;
    var user = S.ByMethod("email", email);
    if (user is null) return Err(400, "code_expired", "No code is pending.");
    S.Resets.Remove(email);
    user.PasswordHash = Store.Hash(b.NewPassword!);
    foreach (var s in S.Sessions.Where(s => s.UserId == user.Id)) s.Revoked = true;
    return SignedIn(user, "email");
}));

// ---- account API: session ----
app.MapPost("/api/auth/refresh", (Body b) => Locked(() =>
{
    var s = S.Sessions.FirstOrDefault(x => x.Refresh == b.RefreshToken && b.RefreshToken is not null);
    var now = DateTime.UtcNow;
    if (s is null) return Unauthorized("invalid_token");
    if (s.Revoked) return Unauthorized("session_revoked");
    if (now >= s.SessionExp || now >= s.RefreshExp) return Unauthorized("session_expired");
    if (S.Users[s.UserId].Methods.All(m => m.Kind != s.Method)) return Unauthorized("identity_unlinked");
    S.Rotate(s);
    return Results.Json(Store.Tokens(s));
}));

app.MapPost("/api/auth/logout", (Body b) => Locked(() =>
{
    foreach (var s in S.Sessions.Where(x => x.Refresh == b.RefreshToken)) s.Revoked = true;
    return Results.Json(new { status = "ok" });
}));

app.MapPost("/api/auth/logout-all", (HttpRequest req) => Authed(req, (c, u) =>
{
    foreach (var s in S.Sessions.Where(x => x.UserId == u.Id)) s.Revoked = true;
    return Results.Json(new { status = "ok" });
}));

app.MapPost("/api/auth/password/change", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    if (!Store.Verify(u.PasswordHash, b.CurrentPassword)) return Err(400, "invalid_current_password", "The current password is wrong.");
    if (BadPassword(b.NewPassword, u.Email) is { } p) return p;
    u.PasswordHash = Store.Hash(b.NewPassword!);
    if (b.SignOutOtherSessions)
        foreach (var s in S.Sessions.Where(x => x.UserId == u.Id && x != c.Session)) s.Revoked = true;
    return Results.Json(new { status = "ok" });
}));

// ---- account API: login methods and re-authentication ----
app.MapGet("/api/auth/login-methods", (HttpRequest req) => Authed(req, (c, u) => Results.Json(new
{
    loginMethods = u.Methods.Select(m => new
    {
        kind = m.Kind, email = m.Kind == "email" ? m.Subject : null, displayName = m.DisplayName,
        linkedAt = m.LinkedAt, canUnlink = u.Methods.Count > 1,
    }),
    currentLoginMethod = c.Session?.Method ?? c.Ext?.Who.Provider,
    canAddEmail = u.Methods.All(m => m.Kind != "email"),
    canAddVkid = u.Methods.All(m => m.Kind != "vkid"),
})));

app.MapDelete("/api/auth/login-methods/{kind}", (HttpRequest req, string kind) => Authed(req, (c, u) =>
{
    var method = u.Methods.FirstOrDefault(m => m.Kind == kind);
    if (method is null) return Err(404, "login_method_not_found", "No such login method.");
    if (u.Methods.Count == 1) return Err(409, "login_method_last", "The last login method cannot be removed.");
    if (!Recent(req, c, u)) return ReauthRequired(u);
    u.Methods.Remove(method);
    if (kind == "email") u.PasswordHash = null;
    S.Unlinked.Add(kind + ":" + method.Subject);
    return Results.Json(new { status = "ok", kind });
}));

app.MapPost("/api/auth/login-methods/email", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    var email = b.Email?.Trim().ToLowerInvariant();
    if (u.Methods.Any(m => m.Kind == "email")) return Err(409, "login_method_already_linked", "The account already has an e-mail.");
    if (BadEmail(email) is { } e) return e;
    if (BadPassword(b.Password, email) is { } p) return p;
    var flow = Store.Mail(email!, "add e-mail");
    (flow.UserId, flow.Payload) = (u.Id, Store.Hash(b.Password!));
    var id = Guid.NewGuid();
    S.AddEmailFlows[id] = flow;
    return Results.Json(new { flowId = id });
}));

app.MapPost("/api/auth/login-methods/email/confirm", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    var flow = b.FlowId is { } id ? S.AddEmailFlows.GetValueOrDefault(id) : null;
    if (flow is not null && flow.UserId != u.Id) flow = null;
    if (BadCode(flow, b.Code) is { } e) return e;
    if (!Store.Verify(flow!.Payload, b.Password)) return Err(400, "invalid_password", "The password differs from the one given first.");
    S.AddEmailFlows.Remove(b.FlowId!.Value);
    return Attach(u, new LoginMethod { Kind = "email", Subject = flow.Email! }, () => u.PasswordHash = flow.Payload);
}));

app.MapPost("/api/auth/login-methods/vkid", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    if (VkOf(b.VkAccessToken) is not { } vk) return Err(400, "vkid_token_invalid", "The VK ID token is not valid.");
    if (u.Methods.Any(m => m.Kind == "vkid")) return Err(409, "login_method_already_linked", "The account already has a VK ID.");
    return Attach(u, new LoginMethod { Kind = "vkid", Subject = vk.Subject, DisplayName = vk.Name });
}));

app.MapPost("/api/auth/reauth/code", (HttpRequest req) => Authed(req, (c, u) =>
{
    if (u.Email is null) return Err(400, "email_code_unavailable", "The account has no e-mail.");
    if (TooSoon(S.ReauthCodes.GetValueOrDefault(u.Id)) is { } t) return t;
    S.ReauthCodes[u.Id] = Store.Mail(u.Email, "confirmation", S.ReauthCodes.GetValueOrDefault(u.Id));
    return Sent();
}));

app.MapPost("/api/auth/reauth", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    switch (b.Method)
    {
        case "password" when !Store.Verify(u.PasswordHash, b.Password):
            return Err(400, "invalid_password", "The password is wrong.");
        case "email_code":
            if (BadCode(S.ReauthCodes.GetValueOrDefault(u.Id), b.Code) is { } e) return e;
            S.ReauthCodes.Remove(u.Id);
            break;
        case "vkid" when VkOf(b.VkAccessToken) is not { } vk || S.ByMethod("vkid", vk.Subject) != u:
            return Err(400, "reauth_vkid_mismatch", "This VK ID is not linked to the account.");
        case "password" or "vkid":
            break;
        default:
            return Err(400, "invalid_request", "Unknown method.");
    }
    var token = Store.NewToken();
    S.ReauthTokens[token] = (u.Id, DateTime.UtcNow + Store.ReauthWindow);
    return Results.Json(new { reauthToken = token });
}));

// ---- account API: merges, link offers, link suggestion ----
MergeFlow? FlowOf(Guid id, User u) =>
    S.Merges.TryGetValue(id, out var f) && f.Expires > DateTime.UtcNow && (f.Current == u.Id || f.Other == u.Id) ? f : null;

app.MapGet("/api/auth/merges/{id:guid}", (HttpRequest req, Guid id) => Authed(req, (c, u) =>
    FlowOf(id, u) is { } f ? Results.Json(S.MergeSummary(f)) : Err(404, "merge_not_found", "No such merge.")));

app.MapPost("/api/auth/merges/{id:guid}/cancel", (HttpRequest req, Guid id) => Authed(req, (c, u) =>
{
    if (FlowOf(id, u) is null) return Err(404, "merge_not_found", "No such merge.");
    S.Merges.Remove(id);
    return Results.Json(new { status = "cancelled" });
}));

app.MapPost("/api/auth/merges/{id:guid}/confirm", (HttpRequest req, Guid id) => Authed(req, (c, u) =>
{
    if (FlowOf(id, u) is not { } f) return Err(404, "merge_not_found", "No such merge.");
    var (cur, oth) = (S.Users[f.Current], S.Users[f.Other]);
    if (cur.Methods.Any(m => oth.Methods.Any(o => o.Kind == m.Kind)))
        return Err(409, "merge_not_allowed", "Both accounts have the same kind of login.", reason: "duplicate_login_method");
    if (!Recent(req, c, u)) return ReauthRequired(u);
    var merged = cur.Installations.Intersect(oth.Installations).Count();
    var installationsMoved = oth.Installations.Count - merged;
    cur.Installations.UnionWith(oth.Installations);
    cur.Methods.AddRange(oth.Methods);
    cur.PasswordHash ??= oth.PasswordHash;
    var subscriptionMoved = cur.Subscription is null && oth.Subscription is not null;
    if (subscriptionMoved) cur.Subscription = oth.Subscription;
    var orders = S.Orders.Values.Where(o => o.UserId == oth.Id).ToList();
    orders.ForEach(o => o.UserId = cur.Id);
    S.Sessions.Where(s => s.UserId == oth.Id).ToList().ForEach(s => s.UserId = cur.Id);
    S.Users.Remove(oth.Id);
    S.Merges.Remove(id);
    return Results.Json(new
    {
        survivorUserId = cur.Id, absorbedUserId = oth.Id, silent = false, subscriptionsMoved = subscriptionMoved ? 1 : 0,
        installationsMoved, installationsMerged = merged, ordersMoved = orders.Count, consentsMoved = 0,
        loginMethodsMoved = oth.Methods.Count, mergedAt = DateTime.UtcNow,
    });
}));

// Link offers are answered for the VK ID that signed in (vkAccessToken), which may have no account yet.
LinkOffer? OfferOf(Guid id, Body b) => S.Offers.TryGetValue(id, out var o) && o.Expires > DateTime.UtcNow
    && VkOf(b.VkAccessToken)?.Subject == o.Vk.Subject ? o : null;

IResult LinkByOffer(LinkOffer o)
{
    S.Offers.Remove(o.Id);
    return Attach(S.Users[o.EmailUser], new LoginMethod { Kind = "vkid", Subject = o.Vk.Subject, DisplayName = o.Vk.Name });
}

app.MapPost("/api/auth/link-offers/{id:guid}/code", (Guid id, Body b) => Locked(() =>
{
    if (OfferOf(id, b) is not { } o) return Err(404, "link_offer_not_found", "No such offer.");
    if (TooSoon(S.OfferCodes.GetValueOrDefault(id)) is { } t) return t;
    S.OfferCodes[id] = Store.Mail(S.Users[o.EmailUser].Email!, "account link", S.OfferCodes.GetValueOrDefault(id));
    return Sent();
}));

app.MapPost("/api/auth/link-offers/{id:guid}/verify-code", (Guid id, Body b) => Locked(() =>
{
    if (OfferOf(id, b) is not { } o) return Err(404, "link_offer_not_found", "No such offer.");
    if (BadCode(S.OfferCodes.GetValueOrDefault(id), b.Code) is { } e) return e;
    S.OfferCodes.Remove(id);
    return LinkByOffer(o);
}));

app.MapPost("/api/auth/link-offers/{id:guid}/verify-password", (Guid id, Body b) => Locked(() =>
{
    if (OfferOf(id, b) is not { } o) return Err(404, "link_offer_not_found", "No such offer.");
    return Store.Verify(S.Users[o.EmailUser].PasswordHash, b.Password) ? LinkByOffer(o) : Err(400, "invalid_password", "The password is wrong.");
}));

app.MapPost("/api/auth/link-offers/{id:guid}/dismiss", (Guid id, Body b) => Locked(() =>
{
    if (OfferOf(id, b) is { } o) { S.Offers.Remove(id); S.DeclinedOffers.Add(o.Vk.Subject); }
    return Results.Json(new { status = "dismissed" });
}));

app.MapPost("/api/auth/link-suggestion/dismiss", (HttpRequest req) => Authed(req, (c, u) =>
{
    u.SuggestionDismissed = true;
    return Results.Json(new { status = "dismissed" });
}));

// ---- device login and subscription ----
app.MapPost("/api/login", (HttpRequest req, Body b) => Locked(() =>
{
    var c = Who(req);
    var now = DateTime.UtcNow;
    var provider = c.Ext?.Who.Provider ?? "jalsatix";
    var user = c.User;
    if (user is null && (c.Ext is null || c.Error == "identity_unlinked"))
    {
        // An unlinked VK ID / Google is told so once; signing in with it again opens a new account.
        if (c.Ext is not null) S.Unlinked.Remove(provider + ":" + c.Ext.Who.Subject);
        return Unauthorized(c.Error!);
    }
    if (b.DeclinedLinkOfferId is { } declined && S.Offers.Remove(declined, out var gone)) S.DeclinedOffers.Add(gone.Vk.Subject);
    // A VK ID whose address already has an e-mail account is offered to link to it.
    if (c.Ext?.Who is { Provider: "vkid" } vk && b.Interactive == true && !S.DeclinedOffers.Contains(vk.Subject)
        && S.ByMethod("email", vk.Email) is { } owner && owner != user && owner.Methods.All(m => m.Kind != "vkid"))
    {
        var offer = new LinkOffer(Guid.NewGuid(), owner.Id, vk, now.AddMinutes(15));
        S.Offers[offer.Id] = offer;
        return Results.Json(new
        {
            userId = user?.Id, email = vk.Email, provider, isNewUser = false, updatedAt = now, status = "link_offer", loginMethod = provider,
            linkOffer = new { maskedEmail = Store.Mask(owner.Email), offerId = offer.Id, expiresAt = offer.Expires, vkAccountExists = user is not null },
        });
    }
    var isNew = user is null;
    if (user is null)
    {
        user = new User();
        user.Methods.Add(new LoginMethod { Kind = provider, Subject = c.Ext!.Who.Subject, DisplayName = c.Ext.Who.Name });
        S.Users[user.Id] = user;
    }
    if (!string.IsNullOrEmpty(b.InstallationKey)) user.Installations.Add(b.InstallationKey);
    return Results.Json(new
    {
        userId = user.Id, email = user.Email ?? c.Ext?.Who.Email, provider, isNewUser = isNew, updatedAt = now,
        status = "ok", loginMethod = c.Session?.Method ?? provider,
    });
}));

app.MapPost("/api/logout", (HttpRequest req) => Authed(req, (c, u) => Results.Json(new { status = "ok" })));

app.MapGet("/api/subscriptions", () => Results.Json(Store.Plans.Select(p => new
{
    priceKopecks = p.PriceKopecks, discount = 0f, periodMonth = p.PeriodMonth, durationDays = p.PeriodMonth * 30, trialDays = 0,
    maxDevices = p.MaxDevices, bindingAmountKopecks = 0, subscriptionType = "optimum", subscriptionId = p.Id, subscriptionName = p.Name,
})));

app.MapGet("/api/subscriptions/promo", () => Results.Json(new { error = "no_promo", message = "No promotion runs now." }, statusCode: 404));

app.MapGet("/api/subscription", (HttpRequest req) => Authed(req, (c, u) => Results.Json(Store.SubscriptionState(u))));

// The client's own idea of its subscription is not taken: the answer is the server's record.
app.MapPost("/api/subscription/sync", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    if (!string.IsNullOrEmpty(b.InstallationKey)) u.Installations.Add(b.InstallationKey);
    return Results.Json(Store.SubscriptionState(u));
}));

// ---- T-Bank payments (never paid here) ----
app.MapPost("/api/payment/tbank/init", (HttpRequest req, Body b) => Authed(req, (c, u) =>
{
    var plan = Store.Plans.FirstOrDefault(p => p.Id == b.SubscriptionId);
    if (plan is null) return Results.Json(new { error = "tariff_not_available", message = "Unknown plan." }, statusCode: 400);
    if (u.Subscription?.ExpiresAt > DateTime.UtcNow)
        return Results.Json(new { error = "active_subscription_exists", subscriptionId = u.Subscription.Plan.Id }, statusCode: 409);
    var order = new Order { Id = Guid.NewGuid().ToString("N"), UserId = u.Id, Plan = plan, AutoRenew = b.AutoRenew };
    S.Orders[order.Id] = order;
    return Results.Json(new { orderId = order.Id, paymentUrl = $"{req.Scheme}://{req.Host}/pay/{order.Id}" });
}));

app.MapGet("/api/payment/tbank/status/{orderId}", (HttpRequest req, string orderId) => Authed(req, (c, u) =>
{
    if (!S.Orders.TryGetValue(orderId, out var o) || o.UserId != u.Id) return Results.Json(new { error = "order_not_found" }, statusCode: 404);
    var (status, outcome) = o.Paid ? ("CONFIRMED", "success")
        : DateTime.UtcNow - o.Created >= S.PendingPayment ? ("REJECTED", "failed") : ("NEW", "pending");
    return Results.Json(new
    {
        orderId, status, outcome, subscriptionId = o.Plan.Id, subscriptionType = "optimum",
        paymentId = o.Paid ? o.Id : null, expiresAt = o.Paid ? u.Subscription?.ExpiresAt : null,
    });
}));

app.MapGet("/pay/{orderId}", (string orderId) =>
    Results.Text($"Payment page stand-in for order {orderId}: no payment is taken here.\n"));

app.MapPost("/test/orders/{orderId}/paid", (string orderId) => Locked(() =>
{
    if (!S.Orders.TryGetValue(orderId, out var o)) return Results.Json(new { error = "order_not_found" }, statusCode: 404);
    o.Paid = true;
    S.Users[o.UserId].Subscription = new Subscription(o.Plan, DateTime.UtcNow.AddMonths(o.Plan.PeriodMonth), o.Id, o.AutoRenew);
    return Results.Json(new { status = "paid" });
}));

// ---- OAuth hosts: VK ID and Google ----
string S256(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
    .TrimEnd('=').Replace('+', '-').Replace('/', '_');

string Authorize(string provider, string? email, string? challenge, string? redirectUri)
{
    var code = Store.NewToken();
    // Grant checks no age of a code, so an unused code stays exchangeable for as long as the
    // process runs. Google's authorization codes expire within minutes.
    S.AuthCodes[code] = new AuthCode(S.IdentityFor(provider, string.IsNullOrEmpty(email) ? $"{provider}.user@example.test" : email),
        challenge ?? "", redirectUri ?? "");
    return code;
}

(string Access, string Refresh) Issue(Identity who, string? state)
{
    var (access, refresh, now) = (Store.NewToken(), Store.NewToken(), DateTime.UtcNow);
    S.ExtAccess[access] = new ExtToken(who, now.AddHours(1), now);
    S.ExtRefresh[refresh] = new ExtToken(who, now.AddDays(60), now, state);
    return (access, refresh);
}

// Exchanges a code (with its PKCE verifier) or a refresh token; null when neither is valid.
(Identity Who, string Access, string Refresh)? Grant(IFormCollection f)
{
    Identity who;
    // Any grant_type other than refresh_token is handled as a code exchange, and the code's
    // challenge is compared only with the S256 form of code_verifier. Google answers an unknown
    // grant type with unsupported_grant_type, accepts the plain PKCE method and exchanges codes
    // issued without PKCE. Here a code requested without code_challenge keeps an empty challenge,
    // which no S256 value matches, so that code can never be exchanged.
    if (f["grant_type"] == "refresh_token")
    {
        // The presented refresh token is removed, and Issue makes a new pair, so each refresh
        // token works only once here. Google's token endpoint keeps a refresh token reusable and
        // normally sends no new one when refreshing.
        if (!S.ExtRefresh.Remove(f["refresh_token"].ToString(), out var r) || r.Expires < DateTime.UtcNow) return null;
        who = r.Who;
    }
    else if (S.AuthCodes.Remove(f["code"].ToString(), out var ac) && ac.Challenge == S256(f["code_verifier"].ToString())
             && ac.RedirectUri == f["redirect_uri"].ToString())
        who = ac.Who;
    else
        return null;
    var (access, refresh) = Issue(who, f["state"]);
    return (who, access, refresh);
}

app.MapGet("/authorize", (HttpRequest req) => Locked(() =>
{
    var q = req.Query;
    var code = Authorize("vkid", q["email"], q["code_challenge"], q["redirect_uri"]);
    return Results.Redirect($"{q["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}&device_id={Store.NewToken()}&type=code_v2");
}));

// VK ID answers its errors with 200 and an "error" field, which is how the app reads them.
app.MapPost("/oauth2/auth", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    return Locked(() => Grant(f) is { } g
        ? Results.Json(new
        {
            access_token = g.Access, refresh_token = g.Refresh, id_token = Store.IdToken(g.Who, f["client_id"].ToString()),
            token_type = "Bearer", expires_in = 3600, user_id = g.Who.Number, state = f["state"].ToString(), scope = "vkid.personal_info email",
        })
        : Results.Json(new { error = f["grant_type"] == "refresh_token" ? "invalid_token" : "invalid_grant", error_description = "The code or token is not valid." }));
});

app.MapPost("/oauth2/user_info", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    return Locked(() => VkOf(f["access_token"]) is { } vk
        ? Results.Json(new { user = new { user_id = vk.Subject, first_name = vk.Name, last_name = "", email = vk.Email } })
        : Results.Json(new { error = "invalid_token" }));
});

app.MapPost("/oauth2/logout", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    return Locked(() => Results.Json(S.ExtAccess.Remove(f["access_token"].ToString()) ? new { response = 1 } : new { response = 0 }));
});

app.MapGet("/o/oauth2/v2/auth", (HttpRequest req) => Locked(() =>
{
    var q = req.Query;
    // Only login_hint, code_challenge, redirect_uri and state are read; client_id, scope,
    // response_type and code_challenge_method are ignored, and any redirect_uri is accepted.
    // Google rejects an unknown client_id and a redirect_uri that is not registered for the
    // client, and it shows its own sign-in or account chooser rather than taking login_hint as the
    // signed-in account.
    var code = Authorize("google", q["login_hint"], q["code_challenge"], q["redirect_uri"]);
    var state = q.ContainsKey("state") ? "&state=" + Uri.EscapeDataString(q["state"].ToString()) : "";
    return Results.Redirect($"{q["redirect_uri"]}?code={code}{state}");
}));

app.MapPost("/token", async (HttpRequest req) =>
{
    var f = await req.ReadFormAsync();
    // client_id is used only for the id_token and client_secret is never read. Google's token
    // endpoint rejects a request from an unknown or unauthenticated client with invalid_client.
    return Locked(() => Grant(f) is { } g
        ? Results.Json(new
        {
            access_token = g.Access, token_type = "Bearer", expires_in = 3600,
            id_token = Store.IdToken(g.Who, f["client_id"].ToString()), refresh_token = g.Refresh,
        })
        : Results.Json(new { error = "invalid_grant" }, statusCode: 400));
});

app.MapGet("/oauth2/v3/userinfo", (HttpRequest req) => Locked(() =>
{
    var token = req.Headers.Authorization.ToString().Replace("Bearer ", "");
    // The answer holds only sub, name and email. Google's userinfo for the email scope also
    // reports email_verified, and other fields depend on the scopes granted.
    return S.ExtAccess.TryGetValue(token, out var t) && t.Who.Provider == "google" && t.Expires > DateTime.UtcNow
        ? Results.Json(new { sub = t.Who.Subject, name = t.Who.Name, email = t.Who.Email })
        : Results.Json(new { error = "invalid_token" }, statusCode: 401);
}));

app.Run();

record Caller(User? User, Session? Session, ExtToken? Ext, string? Error);

/// <summary>Every JSON body the clients send, read leniently (Web defaults: camelCase, any case).</summary>
sealed class Body
{
    public string? Email { get; set; }
    public string? Password { get; set; }
    public bool Consent { get; set; }
    public string? Code { get; set; }
    public string? NewPassword { get; set; }
    public string? CurrentPassword { get; set; }
    public bool SignOutOtherSessions { get; set; }
    public string? RefreshToken { get; set; }
    public Guid? FlowId { get; set; }
    public string? VkAccessToken { get; set; }
    public string? Method { get; set; }
    public string? InstallationKey { get; set; }
    public bool? Interactive { get; set; }
    public Guid? DeclinedLinkOfferId { get; set; }
    public string? SubscriptionId { get; set; }
    public bool AutoRenew { get; set; }
}
