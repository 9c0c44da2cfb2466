namespace jalsaTix.ItemDataLib.Updates;

/// <summary>Результат проверки релиза с категорией отказа.</summary>
public sealed record VerifiedRelease(UpdateRelease? Release, ReleaseCheckFailure Failure, string? Detail,
    IReadOnlyList<string> RevokedKeyIdsToStore);

/// <summary>
/// Проверка подписанных байт: конверт → тело. Нет доверенной подписи, неверная подпись или релиз старее
/// принятого → <see cref="ReleaseCheckFailure.NoTrustedSignature"/>; прочие ошибки конверта и тела →
/// <see cref="ReleaseCheckFailure.BadOrUnsigned"/>.
/// </summary>
public static class UpdateReleaseVerifier
{
    public static VerifiedRelease Verify(ReadOnlySpan<byte> envelopeUtf8, UpdateContour contour,
        UpdateTrustedKeys trustedKeys, DateTimeOffset? lastAcceptedPublishedAt)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        var envelope = UpdateEnvelopeReader.Read(envelopeUtf8, trustedKeys);
        if (!envelope.IsValid)
        {
            // A bad signature shares the category of an absent trusted signature; every other
            // envelope error is BadOrUnsigned.
            var code = envelope.Error == EnvelopeError.NoTrustedSignature || envelope.Error == EnvelopeError.BadSignature
                ? ReleaseCheckFailure.NoTrustedSignature
                : ReleaseCheckFailure.BadOrUnsigned;
            return Failed(code, $"envelope: {envelope.Error}");
        }

        // Payload is non-null once the envelope is valid; the parser sees only the signed bytes.
        var parsed = UpdateReleaseParser.Parse(envelope.Payload!, contour, lastAcceptedPublishedAt);
        if (!parsed.IsValid)
        {
            // Старее принятого — та же категория, что и без доверенной подписи; прочее тела — BadOrUnsigned.
            var code = parsed.Error == ReleaseError.OlderThanAccepted ? ReleaseCheckFailure.NoTrustedSignature : ReleaseCheckFailure.BadOrUnsigned;
            var detail = parsed.Field is null ? $"payload: {parsed.Error}" : $"payload: {parsed.Error} ({parsed.Field})";
            return Failed(code, detail);
        }

        var release = parsed.Release!;
        return new VerifiedRelease(release, ReleaseCheckFailure.None, null, SelectRevokedToStore(release, trustedKeys));
    }

    /// <summary>
    /// Отозванные ключи сохраняются, только если после их исключения остаётся хотя бы один доверенный
    /// ключ; иначе пустой набор.
    /// </summary>
    private static IReadOnlyList<string> SelectRevokedToStore(UpdateRelease release, UpdateTrustedKeys trustedKeys)
    {
        // Duplicates are removed with ordinal comparison, matching how key ids are compared
        // elsewhere.
        var revoked = release.RevokedKeyIds.Distinct(StringComparer.Ordinal).ToList();
        // If revoking every listed key would leave no trusted key, nothing is stored, so a single
        // release cannot lock out all future updates.
        return revoked.Count > 0 && !trustedKeys.Without(revoked).IsEmpty ? revoked : Array.Empty<string>();
    }

    private static VerifiedRelease Failed(ReleaseCheckFailure failure, string detail) =>
        new(null, failure, detail, Array.Empty<string>());
}
