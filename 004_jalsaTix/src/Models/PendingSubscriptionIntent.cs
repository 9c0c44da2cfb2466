namespace jalsaTix.Models
{
    /// <summary>
    /// Намерение оформить подписку, ожидающее прохождения аутентификации.
    ///
    /// Объект становится просроченным через <see cref="TimeToLive"/> после CreatedAtUtc.
    /// </summary>
    public sealed class PendingSubscriptionIntent
    {
        /// <summary>Идентификатор продукта на выбранный тариф.</summary>
        public string ProductId { get; init; } = string.Empty;

        /// <summary>Внутренний код типа для телеметрии/отображения: "Optimum", "Max", "Pro".</summary>
        public string SubscriptionType { get; init; } = string.Empty;

        /// <summary>Страница источника для телеметрии: "welcome", "what_new", "subscriptions".</summary>
        public string SourcePage { get; init; } = string.Empty;

        /// <summary>Временная метка создания (обязательно UTC).</summary>
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

        /// <summary>Время жизни намерения после <see cref="CreatedAtUtc"/>. По умолчанию 15 минут.</summary>
        public TimeSpan TimeToLive { get; init; } = TimeSpan.FromMinutes(15);

        /// <summary>True, когда намерение старше <see cref="TimeToLive"/>.</summary>
        public bool IsExpired => DateTime.UtcNow - CreatedAtUtc > TimeToLive;
    }
}
