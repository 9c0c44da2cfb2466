/*
 * Runs ApiServer.dll under dotnet as a child process on a loopback port and gathers its standard
 * output lines, so tests can wait for a given line and take it. The constructor picks the port,
 * starts the process and blocks until the server prints that it is listening. That wait and Code
 * both go through Take, which removes each matched line, so the same mail is never read twice.
 * Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace App.Account.Tests;

/// <summary>
/// stubs/ApiServer run as a child process on a free loopback port; the confirmation codes it
/// "mails" are read from its console.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public string BaseUrl { get; }

    public StandInServer(params string[] options)
    {
        // Port 0 lets the operating system choose a free port; only its number is kept, for the
        // server's --urls.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ApiServer.dll"), "--urls", BaseUrl }.Concat(options))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Lines are added under the list's lock, and PulseAll wakes any Take waiting on that lock.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
        // Error output is read and dropped, so the child never stalls on a full error pipe.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Take(l => l.Contains("Now listening on"));
    }

    /// <summary>The six digits of the next unread mail of this purpose to this address.</summary>
    public string Code(string email, string purpose) => Take(l => l.StartsWith($"[mail] to {email}: {purpose} code "))[^6..];

    private string Take(Func<string, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        lock (_lines)
        {
            while (true)
            {
                var i = _lines.FindIndex(l => match(l));
                if (i >= 0) { var line = _lines[i]; _lines.RemoveAt(i); return line; }
                // The wait gives up after 20 seconds or once the process has exited, and puts
                // every unmatched line into the message.
                if (_process.HasExited || DateTime.UtcNow > deadline) throw new TimeoutException("ApiServer: " + string.Join("\n", _lines));
                // Wait releases the lock so the output handler can add lines; the 200 ms cap
                // rechecks the deadline and exit even without a pulse.
                Monitor.Wait(_lines, 200);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
