/*
 * Caches the backend's email-auth availability settings for ten minutes, and GetAsync backs the
 * three flag accessors. Reads within that time return the cached object without locking. A refresh
 * holds a semaphore, so concurrent callers make one request. If the fetch fails or throws, the
 * last value is returned, even when expired. With no cached value, a default is returned with
 * email login and registration on, and linking and email change off.
 */
using jalsaTix.ItemDataLib.Account;

namespace jalsaTix.Services.EmailAuth
{
	public static class EmailAuthAvailability
	{
		private static EmailAuthAvailabilityDto? s_cached;
		private static DateTimeOffset s_cachedAt;
		/// <summary>
		/// Example: a value stored 9 minutes ago is returned as is; at 11 minutes the next call
		/// fetches again.
		/// </summary>
		private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
		private static readonly SemaphoreSlim s_lock = new(1, 1);

		public static async Task<EmailAuthAvailabilityDto> GetAsync(CancellationToken ct = default)
		{
			// Micro-cache with TTL to avoid hitting the backend on every call
			// (e.g. every page visit).
			if (s_cached is not null && DateTimeOffset.UtcNow - s_cachedAt < CacheDuration)
				return s_cached;

			// Taken before try, so a cancelled wait throws without releasing a lock it never held.
			await s_lock.WaitAsync(ct).ConfigureAwait(false);
			try
			{
				// Double-check after lock.
				if (s_cached is not null && DateTimeOffset.UtcNow - s_cachedAt < CacheDuration)
					return s_cached;

				var result = await TalvetecSession.ApiClient.GetAvailabilityAsync(ct).ConfigureAwait(false);
				if (result.IsSuccess && result.Value is not null)
				{
					s_cached = result.Value;
					s_cachedAt = DateTimeOffset.UtcNow;
					return s_cached;
				}

				// Fallback: return cached if available, otherwise a permissive default
				// so the app remains functional even if the availability endpoint is down.
				return s_cached ?? new EmailAuthAvailabilityDto
				{
					EmailAuthEnabled = true,
					RegistrationEnabled = true,
					LinkingEnabled = false,
					LoginEmailChangeEnabled = false
				};
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine($"[EmailAuthAvailability] Error fetching availability: {ex.Message}");
				return s_cached ?? new EmailAuthAvailabilityDto
				{
					EmailAuthEnabled = true,
					RegistrationEnabled = true,
					LinkingEnabled = false,
					LoginEmailChangeEnabled = false
				};
			}
			finally
			{
				s_lock.Release();
			}
		}

		public static async Task<bool> IsEmailAuthEnabledAsync(CancellationToken ct = default)
		{
			var availability = await GetAsync(ct).ConfigureAwait(false);
			return availability.EmailAuthEnabled;
		}

		public static async Task<bool> IsLinkingEnabledAsync(CancellationToken ct = default)
		{
			var availability = await GetAsync(ct).ConfigureAwait(false);
			return availability.LinkingEnabled;
		}

		public static async Task<bool> IsRegistrationEnabledAsync(CancellationToken ct = default)
		{
			var availability = await GetAsync(ct).ConfigureAwait(false);
			return availability.RegistrationEnabled;
		}

		/// <summary>
		/// Clears only the value. The next GetAsync fetches again, and if that fetch fails it
		/// returns the default instead of the old value.
		/// </summary>
		public static void InvalidateCache() => s_cached = null;
	}
}
