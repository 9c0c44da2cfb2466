using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;

namespace jalsaTix.Services.TBankPayment;

/// <summary>
/// Согласие плательщика на автопродление подписки.
/// </summary>
public static class AutoRenewConsent
{
    /// <summary>
    /// Версия формы согласия.
    /// </summary>
    public const string FormVersion = "1.0";
}
