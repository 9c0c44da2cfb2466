/*
 * Lists the three ways an email-auth session can end.
 */
namespace jalsaTix.Services.EmailAuth;

public enum AuthSessionEndReason
{
    Expired,
    Revoked,
    IdentityUnlinked
}
