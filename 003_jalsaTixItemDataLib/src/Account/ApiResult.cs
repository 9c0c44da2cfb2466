/*
 * Wraps the outcome of an authentication API call, whose factories build a value, a server error
 * or a network failure. The error record carries optional retry, attempt, violation and
 * login-method details.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace jalsaTix.ItemDataLib.Account
{
    public readonly record struct ApiResult<T>(T? Value, AuthApiError? Error, bool IsNetworkError)
    {
        /// <summary>
        /// Success also needs a non-null value, so for reference types a null passed to Success
        /// still reads as not successful.
        /// </summary>
        public bool IsSuccess => !IsNetworkError && Error is null && Value is not null;

        public static ApiResult<T> Success(T value) => new(value, null, false);
        public static ApiResult<T> Failure(AuthApiError error) => new(default, error, false);
        public static ApiResult<T> NetworkError() => new(default, null, true);
    }

    public sealed record AuthApiError(
        int HttpStatus,
        string Code,
        string Message,
        int? RetryAfterSeconds = null,
        int? AttemptsLeft = null,
        IReadOnlyList<string>? Violations = null,
        string? Reason = null,
        string? Kind = null,
        IReadOnlyList<string>? Methods = null)
    {
        /// <summary>
        /// These properties replace the positional parameters, so a null list given to the
        /// constructor becomes an empty array.
        /// </summary>
        public IReadOnlyList<string> Violations { get; init; } = Violations ?? Array.Empty<string>();
        public IReadOnlyList<string> Methods { get; init; } = Methods ?? Array.Empty<string>();
    }
}
