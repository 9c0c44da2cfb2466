using System;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>Решение показа предложения обновления (PRIV-108).</summary>
public enum OfferDecision
{
    /// <summary>Ждать блокирующий экран (идёт операция копирования/шифрования данных).</summary>
    WaitScreen,
    /// <summary>Ждать разбора отложенного уведомления «не удалось обновиться».</summary>
    WaitNotice,
    /// <summary>Показать предложение сейчас.</summary>
    Show,
    /// <summary>Не требуется: нет доступной версии.</summary>
    NotNeeded,
    /// <summary>Не требуется: предложение уже показывалось недавно.</summary>
    AlreadyShownRecently
}

/// <summary>
/// Чистые правила показа предложения обновления:
/// повтор показа не чаще суток; показ не во время активного
/// экрана копирования/шифрования; в очереди не быть «не удалось обновиться».
/// </summary>
public static class UpdateOfferSchedule
{
    /// <summary>Окно повтора показа (PRIV-108).</summary>
    public static readonly TimeSpan RepeatInterval = TimeSpan.FromHours(24);

    /// <param name="hasPendingUpdate">Есть ли проверенная доступная версия (UPD-100).</param>
    /// <param name="timeSinceOfferShown">Прошедшее время с предыдущего показа; <c>null</c> — не показывалось.</param>
    /// <param name="isSuppressingScreenActive">Идёт ли операция с блокирующим экраном копирования/шифрования.</param>
    /// <param name="isInstallFailedNoticeQueued">В очереди есть «обновление не удалось» к показу.</param>
    public static OfferDecision Decide(
        bool hasPendingUpdate,
        TimeSpan? timeSinceOfferShown,
        bool isSuppressingScreenActive,
        bool isInstallFailedNoticeQueued)
    {
        // Order sets priority: no update beats everything, then the 24-hour window, then a queued
        // notice, then the screen.
        if (!hasPendingUpdate)
            return OfferDecision.NotNeeded;
        // A null elapsed time means never shown. At exactly 24h the offer is allowed again; at
        // 23h59m it is still AlreadyShownRecently.
        if (timeSinceOfferShown is { } elapsed && elapsed < RepeatInterval)
            return OfferDecision.AlreadyShownRecently;
        // A queued failure notice outranks the blocking screen, so WaitNotice is returned even
        // while the screen is active.
        if (isInstallFailedNoticeQueued)
            return OfferDecision.WaitNotice;
        return isSuppressingScreenActive ? OfferDecision.WaitScreen : OfferDecision.Show;
    }
}
