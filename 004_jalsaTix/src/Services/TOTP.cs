using System;
using System.Globalization;
using System.Threading.Tasks;

namespace jalsaTix.Services;

/// <summary>
/// Result of a device clock check against NTP for the TOTP screen.
/// </summary>
/// <param name="IsSynchronized">An NTP server answered, so the offset is measured.</param>
/// <param name="IsAccurate">The device clock is close enough for codes to match.</param>
/// <param name="TimeOffsetSeconds">NTP time minus device time, in seconds.</param>
/// <param name="Warning">Why the clock is not accurate, or null.</param>
public sealed record TimeSyncStatus(bool IsSynchronized, bool IsAccurate, double TimeOffsetSeconds, string? Warning);

/// <summary>
/// TOTP helpers shared by the TOTP screens.
/// </summary>
public static class TOTP
{
    /// <summary>
    /// A clock off by more than one 30-second step gives codes the server no longer accepts.
    /// </summary>
    private const double MaxAccurateOffsetSeconds = 30;

    /// <summary>
    /// Measures the device clock against NTP. The warning texts start with "System time
    /// difference:" or "Failed to check time:", which the TOTP screen tells apart.
    /// </summary>
    public static async Task<TimeSyncStatus> CheckTimeSyncAsync()
    {
        try
        {
            TimeSpan offset = await NTPTimeService.GetTimeOffsetAsync();
            // A round in which every server failed is cached as an exact zero offset; a measured
            // offset is never exactly zero at tick precision.
            bool synchronized = NTPTimeService.IsTimeSynchronized() && offset != TimeSpan.Zero;
            double seconds = offset.TotalSeconds;
            if (Math.Abs(seconds) <= MaxAccurateOffsetSeconds)
                return new TimeSyncStatus(synchronized, true, seconds, null);

            return new TimeSyncStatus(synchronized, false, seconds,
                string.Format(CultureInfo.InvariantCulture, "System time difference: {0:F1} s", seconds));
        }
        catch (Exception ex)
        {
            return new TimeSyncStatus(false, false, 0, "Failed to check time: " + ex.Message);
        }
    }
}
