/*
 * Keeps a static offset between the local clock and NTP time so callers can get a corrected UTC
 * time. GetTimeOffsetAsync queries the servers in list order over UDP. It keeps the first reply's
 * difference for one hour, and caches zero if every server fails. The other members read or reset
 * those two shared fields. Network access happens only through GetTimeOffsetAsync, which
 * GetAccurateUtcTimeAsync, EnsureOffsetRequested and ForceRefreshAsync call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Threading.Tasks;
using System.Threading;

namespace jalsaTix.Services;

/// <summary>
/// NTP 时间服务 - 从 NTP 服务器获取准确的 UTC 时间
/// 用于验证 TOTP 验证码，避免因设备时间不准导致验证失败
/// </summary>
public class NTPTimeService
{
    // 常用的 NTP 服务器列表
    private static readonly string[] NTPServers = new[]
    {
        "pool.ntp.org",
        "time.cloudflare.com",
        "time.windows.com",
        "ntp1.vniiftri.ru",
        "ntp2.vniiftri.ru",
        "time.google.com",
        "time.apple.com"
    };

    // 缓存时间差
    private static TimeSpan? _cachedTimeOffset = null;
    private static DateTime _lastSyncTime = DateTime.MinValue;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(1); // 缓存1小时

    /// <summary>
    /// 获取准确的 UTC 时间
    /// </summary>
    /// <returns>NTP 时间（UTC）</returns>
    public static async Task<DateTime> GetAccurateUtcTimeAsync()
    {
        var offset = await GetTimeOffsetAsync();
        // Example: a server reading 12:00:05 against a local clock of 12:00:00 gives an offset of
        // +5 s, which is then added to every later UtcNow.
        return DateTime.UtcNow.Add(offset);
    }

    /// <summary>
    /// A semaphore is used instead of lock because the guarded section awaits network calls;
    /// concurrent callers queue here, so only one sync runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim _syncLock = new(1, 1);

    /// <summary>
    /// 获取本地时间与 NTP 时间的差值
    /// </summary>
    public static async Task<TimeSpan> GetTimeOffsetAsync()
    {
        if (_cachedTimeOffset.HasValue && DateTime.UtcNow - _lastSyncTime < CacheDuration)
        {
            return _cachedTimeOffset.Value;
        }

        // 使用锁防止并发请求多个 UDP 连接
        await _syncLock.WaitAsync();
        try
        {
            // 再次检查缓存，因为可能在等待锁期间被其他线程更新了
            if (_cachedTimeOffset.HasValue && DateTime.UtcNow - _lastSyncTime < CacheDuration)
            {
                return _cachedTimeOffset.Value;
            }

            // Each attempt is capped by the 3 s timeout in GetNetworkTimeAsync, so a pass where
            // all seven servers fail can hold the semaphore for about 21 s.
            foreach (var server in NTPServers)
            {
                try
                {
                    var ntpTime = await GetNetworkTimeAsync(server);
                    if (ntpTime.HasValue)
                    {
                        var offset = ntpTime.Value - DateTime.UtcNow;
                        _cachedTimeOffset = offset;
                        _lastSyncTime = DateTime.UtcNow;
                        return offset;
                    }
                }
                catch (Exception)
                {
                    // 尝试下一个服务器
                    continue;
                }
            }

            // 如果所有服务器都失败，返回零偏移（使用本地时间）
            _cachedTimeOffset = TimeSpan.Zero;
            // Zero is cached like a real result, so after a failed pass no server is retried for
            // an hour unless ForceRefreshAsync runs, and IsTimeSynchronized reports true
            // meanwhile.
            _lastSyncTime = DateTime.UtcNow;
            return TimeSpan.Zero;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// 检查时间是否已同步
    /// </summary>
    public static bool IsTimeSynchronized()
    {
        return _cachedTimeOffset.HasValue && DateTime.UtcNow - _lastSyncTime < CacheDuration;
    }

    /// <summary>
    /// 获取时间差值（秒）
    /// </summary>
    public static double? GetTimeDifferenceSeconds()
    {
        // Returns null only before the first sync or after ForceRefreshAsync clears the cache;
        // values older than an hour are still returned.
        return _cachedTimeOffset?.TotalSeconds;
    }
    
    /// <summary>
    /// 获取当前缓存的时间差（不触发网络请求）
    /// 用于在无网络情况下仍能使用上次同步的偏移量
    /// </summary>
    public static TimeSpan CachedOffset
    {
        get
        {
            if (_cachedTimeOffset.HasValue && DateTime.UtcNow - _lastSyncTime < CacheDuration)
                return _cachedTimeOffset.Value;
            return TimeSpan.Zero;
        }
    }
    
    /// <summary>
    /// 确保 NTP 偏移量已经被请求过（但不等待完成）
    /// 启动时调用以尽早刷新缓存
    /// </summary>
    public static void EnsureOffsetRequested()
    {
        if (_cachedTimeOffset.HasValue && DateTime.UtcNow - _lastSyncTime < CacheDuration)
            return; // 缓存有效，无需请求
        _ = GetTimeOffsetAsync(); // fire and forget
    }

    /// <summary>
    /// 强制刷新时间偏移量
    /// </summary>
    public static async Task ForceRefreshAsync()
    {
        _cachedTimeOffset = null;
        _lastSyncTime = DateTime.MinValue;
        // Clearing both fields defeats the cache checks; if a sync is already running, this call
        // waits for the semaphore and then receives that sync's cached result.
        await GetTimeOffsetAsync();
    }

    /// <summary>
    /// 从 NTP 服务器获取时间 (NTP协议实现)
    /// 使用 UDP 端口 123
    /// </summary>
    private static async Task<DateTime?> GetNetworkTimeAsync(string ntpServer, int timeout = 3000)
    {
        // One token covers the DNS lookup, connect, send and receive, so 3000 ms bounds the whole
        // exchange.
        using var timeoutCts = new CancellationTokenSource(timeout);
        var token = timeoutCts.Token;

        try
        {
            // NTP packet format (48 bytes)
            byte[] ntpData = new byte[48];
            ntpData[0] = 0x1B; // LI = 0, VN = 3, Mode = 3 (client)

            // 解析 NTP 服务器地址 (IPv4)
            var addresses = await Dns.GetHostAddressesAsync(ntpServer, AddressFamily.InterNetwork, token);
            if (addresses.Length == 0)
            {
                return null;
            }

            // Only the first IPv4 address returned is tried.
            var endpoint = new IPEndPoint(addresses[0], 123);
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Connect
            await socket.ConnectAsync(endpoint, token);
            
            // 发送请求
            await socket.SendAsync(ntpData, SocketFlags.None, token);

            // 接收响应
            var bytesRead = await socket.ReceiveAsync(ntpData, SocketFlags.None, token);
            if (bytesRead < 48)
            {
                return null;
            }

            // 提取时间戳 (字节 40-47 为传输时间戳)
            ulong intPart = BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

            // 转换为毫秒
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);
            // Scales the 32-bit fraction by 1000/2^32; for example, a fraction of 0x80000000 adds
            // 500 ms to intPart × 1000.
            ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

            // NTP 时间从 1900-01-01 开始
            var ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var networkTime = ntpEpoch.AddMilliseconds((long)milliseconds);
            
            return networkTime;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 交换字节序 (大端序 <-> 小端序)
    /// </summary>
    private static uint SwapEndianness(ulong x)
    {
        // Reverses the low four bytes out of network byte order; for example, 0x11223344 becomes
        // 0x44332211.
        return (uint)(((x & 0x000000FF) << 24) +
                      ((x & 0x0000FF00) << 8) +
                      ((x & 0x00FF0000) >> 8) +
                      ((x & 0xFF000000) >> 24));
    }
}
