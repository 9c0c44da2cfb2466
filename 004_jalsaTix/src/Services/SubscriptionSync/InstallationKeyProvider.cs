using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace jalsaTix.Services.SubscriptionSync;

/// <summary>
/// Управление persistent installation key — стабильным идентификатором установки приложения,
/// независимым от состояния логина и рестартов приложения.
/// Хранится в FileSystem.AppDataDirectory (переживает рестарты, не входит в резервные копии).
/// </summary>
public static class InstallationKeyProvider
{
	private const string KeyFileName = "jalsatix.installation.key";

	private static readonly SemaphoreSlim s_lock = new(1, 1);
	private static string? s_cachedKey;

	/// <summary>
	/// Получает существующий ключ установки или создаёт новый при первом запуске.
	/// Повторные вызовы возвращают тот же ключ (из памяти или файла).
	/// </summary>
	/// <returns>Стабильный ключ установки в формате GUID (D).</returns>
	public static async Task<string> GetAsync()
	{
		// This is a fast path without the semaphore; once a key is cached it never changes for the
		// rest of the process.
		if (s_cachedKey is not null)
		{
			return s_cachedKey;
		}

		await s_lock.WaitAsync().ConfigureAwait(false);
		try
		{
			// Checked again under the semaphore because another caller may have created the key
			// while this one waited, and a second Guid would overwrite the file.
			if (s_cachedKey is not null)
			{
				return s_cachedKey;
			}

			var directory = GetStorageDirectory();
			var path = Path.Combine(directory, KeyFileName);

			if (File.Exists(path))
			{
				var stored = (await File.ReadAllTextAsync(path).ConfigureAwait(false)).Trim();
				// Empty, unparsable or all-zero content falls through and is replaced by a freshly
				// generated key.
				if (Guid.TryParse(stored, out var existing) && existing != Guid.Empty)
				{
					// Normalised to the "D" form so the in-memory key has the same format as a
					// newly generated one, whatever spacing or casing the file had.
					s_cachedKey = existing.ToString("D");
					return s_cachedKey;
				}
			}

			var newKey = Guid.NewGuid().ToString("D");
			// Creating the directory before writing covers a first run where the app data folder
			// does not exist yet.
			Directory.CreateDirectory(directory);
			await File.WriteAllTextAsync(path, newKey).ConfigureAwait(false);
			s_cachedKey = newKey;
			return s_cachedKey;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Only the exception type name is logged, so the file path and its contents stay out
			// of the trace.
			Trace.WriteLine($"[InstallationKeyProvider] Failed to read or create installation key: {ex.GetType().Name}");
			return null;
		}
		finally
		{
			s_lock.Release();
		}
	}

	/// <summary>
	/// Папка хранения ключа установки (AppDataDirectory).
	/// </summary>
	private static string GetStorageDirectory() => FileSystem.AppDataDirectory;
}
