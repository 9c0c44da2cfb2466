using System;
using jalsaTix.Models;

namespace jalsaTix.Services.Subscriptions;

/// <summary>
/// Сервис для хранения намерения пользователя оформить подписку.
/// Используется для сценария: пользователь начал оформлять подписку, но не залогинен.
/// После успешного входа (например через Yandex ID), система продолжает оформление подписки.
/// </summary>
public sealed class PendingSubscriptionService : IPendingSubscriptionService
{
	private static readonly object _lock = new();
	private PendingSubscriptionIntent? _currentIntent;

	/// <summary>
	/// Сохраняет намерение оформить подписку.
	/// </summary>
	/// <param name="productId">ID товара (например talvetec_premium_monthly)</param>
	/// <param name="subscriptionType">Тип подписки.</param>
	/// <param name="sourcePage">Страница, с которой начато оформление.</param>
	public void SetIntent(string productId, string subscriptionType, string sourcePage)
	{
		// The lock is static and so is shared by every instance, while the intent field belongs to
		// each instance.
		lock (_lock)
		{
			// Each call replaces any earlier intent, so only the latest product and source page
			// survive until login completes.
			_currentIntent = new PendingSubscriptionIntent
			{
				ProductId = productId,
				SubscriptionType = subscriptionType,
				SourcePage = sourcePage,
				CreatedAtUtc = DateTime.UtcNow
			};
		}
	}

	/// <summary>
	/// Получает текущее намерение, если оно ещё валидно.
	/// </summary>
	/// <returns>PendingSubscriptionIntent или null, если нет активного намерения.</returns>
	public PendingSubscriptionIntent? GetIntent()
	{
		lock (_lock)
		{
			if (_currentIntent == null)
				return null;

			// An expired intent is dropped on read, so a stale purchase is never resumed and later
			// reads return null without rechecking.
			if (_currentIntent.IsExpired)
			{
				_currentIntent = null;
				return null;
			}

			return _currentIntent;
		}
	}

	/// <summary>
	/// Проверяет, есть ли активное намерение оформить подписку.
	/// </summary>
	public bool HasPendingIntent()
	{
		// This reads through GetIntent, so an expiry check here can also clear the stored intent.
		return GetIntent() != null;
	}

	/// <summary>
	/// Очищает намерение (вызывается после успешного продолжения подписки).
	/// </summary>
	public void ClearIntent()
	{
		lock (_lock)
		{
			_currentIntent = null;
		}
	}
}
