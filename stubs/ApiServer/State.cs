// In-memory state of the ApiServer stand-in (see Program.cs): accounts, sessions, mailed codes,
// the OAuth providers' identities and tokens, orders and subscriptions. One lock guards it all.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ApiServer;

sealed record Plan(string Id, string Name, int PeriodMonth, long PriceKopecks, int MaxDevices);

sealed class LoginMethod
{
    public required string Kind { get; init; }        // email | vkid | google
    public required string Subject { get; init; }     // the address, or the provider's user id
    public string? DisplayName { get; init; }
    public DateTime LinkedAt { get; init; } = DateTime.UtcNow;
}

sealed class User
{
    public Guid Id { get; } = Guid.NewGuid();
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public List<LoginMethod> Methods { get; } = new();
    public string? PasswordHash { get; set; }
    public bool SuggestionDismissed { get; set; }
    public HashSet<string> Installations { get; } = new();
    public Subscription? Subscription { get; set; }
    public string? Email => Methods.FirstOrDefault(m => m.Kind == "email")?.Subject;
}

sealed record Subscription(Plan Plan, DateTime ExpiresAt, string PurchaseId, bool AutoRenew);

sealed class Session
{
    public required Guid UserId { get; set; }
    public required string Method { get; init; }
    public string Access = "", Refresh = "";
    public DateTime AccessExp, RefreshExp, SessionExp;
    public DateTime AuthAt = DateTime.UtcNow;
    public bool Revoked;
}

/// <summary>A mailed code; Payload carries what the confirmation completes (password hash, e-mail).</summary>
sealed class MailCode
{
    public required string Value { get; set; }
    public DateTime Expires, ResendAt;
    public int AttemptsLeft = 5;
    public string? Email, Payload;
    public Guid UserId;
}

sealed record Identity(string Provider, string Subject, long Number, string Email, string Name);
sealed record ExtToken(Identity Who, DateTime Expires, DateTime IssuedAt, string? State = null);
sealed record AuthCode(Identity Who, string Challenge, string RedirectUri);

sealed class Order
{
    public required string Id { get; init; }
    public required Guid UserId { get; set; }
    public required Plan Plan { get; init; }
    public bool AutoRenew { get; init; }
    public DateTime Created { get; } = DateTime.UtcNow;
    public bool Paid;
}

sealed record MergeFlow(Guid Id, Guid Current, Guid Other, DateTime Expires);
sealed record LinkOffer(Guid Id, Guid EmailUser, Identity Vk, DateTime Expires);

sealed class Store
{
    public readonly object Gate = new();
    public TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    public TimeSpan PendingPayment = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10), ResendDelay = TimeSpan.FromSeconds(60),
        ReauthWindow = TimeSpan.FromMinutes(5);

    public static readonly Plan[] Plans =
    {
        new("optimum_1m", "1 month", 1, 29900, 3),
        new("optimum_6m", "6 months", 6, 149000, 3),
        new("optimum_12m", "12 months", 12, 249000, 5),
    };

    public readonly Dictionary<Guid, User> Users = new();
    public readonly List<Session> Sessions = new();
    public readonly Dictionary<string, MailCode> Registrations = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, MailCode> Resets = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<Guid, MailCode> ReauthCodes = new(), AddEmailFlows = new(), OfferCodes = new();
    public readonly Dictionary<string, (Guid UserId, DateTime Expires)> ReauthTokens = new();
    public readonly Dictionary<string, Identity> Identities = new();          // provider:email -> identity
    public readonly Dictionary<string, AuthCode> AuthCodes = new();
    public readonly Dictionary<string, ExtToken> ExtAccess = new(), ExtRefresh = new();
    public readonly HashSet<string> Unlinked = new(), DeclinedOffers = new();  // provider:subject
    public readonly Dictionary<string, Order> Orders = new();
    public readonly Dictionary<Guid, MergeFlow> Merges = new();
    public readonly Dictionary<Guid, LinkOffer> Offers = new();
    long _nextNumber = 100000;

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Hash(string password, string? salt = null)
    {
        salt ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(salt), 10000, HashAlgorithmName.SHA256, 32);
        return salt + ":" + Convert.ToHexString(hash);
    }

    public static bool Verify(string? stored, string? password) =>
        stored is not null && password is not null && Hash(password, stored.Split(':')[0]) == stored;

    /// <summary>Makes a code, "mails" it by printing it on the console, and keeps it.</summary>
    public static MailCode Mail(string email, string purpose, MailCode? previous = null)
    {
        var code = previous ?? new MailCode { Value = "" };
        code.Value = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        code.Email = email;
        code.Expires = DateTime.UtcNow + CodeLifetime;
        code.ResendAt = DateTime.UtcNow + ResendDelay;
        code.AttemptsLeft = 5;
        Console.WriteLine($"[mail] to {email}: {purpose} code {code.Value}");
        return code;
    }

    public User? ByMethod(string kind, string subject) => Users.Values.FirstOrDefault(u =>
        u.Methods.Any(m => m.Kind == kind && string.Equals(m.Subject, subject, StringComparison.OrdinalIgnoreCase)));

    public Session NewSession(User user, string method)
    {
        var s = new Session { UserId = user.Id, Method = method, SessionExp = DateTime.UtcNow.AddDays(90) };
        Rotate(s);
        Sessions.Add(s);
        return s;
    }

    public void Rotate(Session s)
    {
        s.Access = NewToken();
        s.Refresh = NewToken();
        s.AccessExp = DateTime.UtcNow + AccessLifetime;
        s.RefreshExp = Min(DateTime.UtcNow.AddDays(30), s.SessionExp);
    }

    static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    public static object Tokens(Session s) => new
    {
        accessToken = s.Access, accessTokenExpiresAt = s.AccessExp, refreshToken = s.Refresh,
        refreshTokenExpiresAt = s.RefreshExp, sessionExpiresAt = s.SessionExp,
    };

    public Identity IdentityFor(string provider, string email)
    {
        var key = provider + ":" + email.ToLowerInvariant();
        if (!Identities.TryGetValue(key, out var who))
        {
            var n = ++_nextNumber;
            Identities[key] = who = new Identity(provider, provider == "google" ? "g" + n : n.ToString(), n, email, email.Split('@')[0]);
        }
        return who;
    }

    /// <summary>An OpenID id_token carrying the e-mail claim; the stand-in does not sign it.</summary>
    public static string IdToken(Identity who, string audience)
    {
        static string B64(object o) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(o))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return B64(new { alg = "none", typ = "JWT" }) + "." +
               B64(new { iss = who.Provider, sub = who.Subject, aud = audience, email = who.Email, name = who.Name, iat = now, exp = now + 3600 }) + ".";
    }

    public static string Mask(string? email)
    {
        if (string.IsNullOrEmpty(email) || email.IndexOf('@') < 1) return email ?? "";
        var at = email.IndexOf('@');
        return email[0] + new string('*', Math.Max(1, at - 1)) + email[at..];
    }

    public object Summary(User u) => new
    {
        installations = u.Installations.Count,
        autoRenewEnabled = u.Subscription is { AutoRenew: true } ? 1 : 0,
        createdAt = u.CreatedAt,
        loginMethods = u.Methods.Select(m => new
        {
            kind = m.Kind,
            maskedEmail = m.Kind == "email" ? Mask(m.Subject) : null,
            displayName = m.DisplayName,
        }),
        subscriptions = new
        {
            active = u.Subscription?.ExpiresAt > DateTime.UtcNow ? 1 : 0,
            expired = u.Subscription?.ExpiresAt <= DateTime.UtcNow ? 1 : 0,
            canceled = 0, refunded = 0,
        },
    };

    public object MergeSummary(MergeFlow f) => new
    {
        current = Summary(Users[f.Current]), other = Summary(Users[f.Other]),
        warnings = Users[f.Current].Subscription is not null && Users[f.Other].Subscription is not null
            ? new[] { "both_have_subscriptions" } : Array.Empty<string>(),
        mergeFlowId = f.Id, expiresAt = f.Expires,
    };

    public MergeFlow NewMerge(Guid current, Guid other)
    {
        var f = new MergeFlow(Guid.NewGuid(), current, other, DateTime.UtcNow.AddMinutes(30));
        Merges[f.Id] = f;
        return f;
    }

    public static object SubscriptionState(User u) => u.Subscription is { } s && s.ExpiresAt > DateTime.UtcNow
        ? new
        {
            subscriptionId = s.Plan.Id, subscriptionType = "optimum", expiresAt = (DateTime?)s.ExpiresAt,
            updatedAt = DateTime.UtcNow, purchaseId = s.PurchaseId, source = "talvetec", autoRenew = s.AutoRenew,
            isTrial = false, maxDevices = s.Plan.MaxDevices, subscriptionName = s.Plan.Name,
        }
        : new
        {
            subscriptionId = "", subscriptionType = "None", expiresAt = (DateTime?)null, updatedAt = DateTime.UtcNow,
            purchaseId = (string?)null, source = (string?)null, autoRenew = false, isTrial = false, maxDevices = 0,
            subscriptionName = (string?)null,
        };
}
