namespace jalsaTix.Models
{
    [Preserve(AllMembers = true)]
    public class TALVETECSubscriptionDto
    {
        /// <summary>
        /// Стоимость подписки в копейках.
        /// В C# лучше хранить деньги не как дробное число, а как целое количество копеек.
        /// Это защищает от неточности при отображении цены.
        /// </summary>
        public long PriceKopecks { get; set; }

        public float Discount { get; set; }
        public int PeriodMonth { get; set; }
        public int DurationDays { get; set; }
        public int TrialDays { get; set; }
        public int MaxDevices { get; set; }
        public int BindingAmountKopecks { get; set; }

        /// <summary>
        /// Тип подписки, сейчас всегда optimum, сделано для расширяемости в будущем.
        /// </summary>
        public string SubscriptionType { get; set; } = String.Empty;

        /// <summary>
        /// Идентификатор подписки.
        /// </summary>
        public string SubscriptionId { get; set; } = String.Empty;

        /// <summary>
        /// Название подписки, 1, 6 или 12 месяцев.
        /// </summary>
        public string SubscriptionName { get; set; } = String.Empty;
    }
}
