/*
 * Holds the provider name and tokens that payment requests send as authentication headers.
 */
namespace jalsaTix.Services.TBankPayment;

public readonly record struct TBankPaymentAuthInfo(string Provider, string AccessToken, string? IdToken = null);
