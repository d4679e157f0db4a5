/*
 * Start opens a TCP listener and an accept loop that hands each connection to ServeAsync without
 * awaiting it, so requests run side by side. ServeAsync reads the request line, drops the headers,
 * answers with the page, the embedded APK or a 404, and closes. The page is built per request from
 * CurrentPairingCode and CurrentHostAddress, so setting them changes what the next visitor sees.
 * InstallViaAdbAsync works apart from the server, through adb on this PC. DisposeAsync cancels and
 * stops the listener, then waits for the loop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QRCoder;

namespace TiltTrace.Infrastructure;

/// <summary>
/// Serves the phone download page and the companion APK over plain HTTP on all interfaces, so a
/// phone on the LAN can open the pairing link, and installs the APK over ADB. The APK is another
/// program's output; the build embeds it when apk/TiltTrace-Bridge.apk exists.
/// </summary>
public sealed class ApkDeliveryService : IAsyncDisposable
{
    /// <summary>
    /// ApkPath is both the link on the page and the path ServeAsync matches; ApkResource must equal
    /// the embedded resource's name exactly or GetApkBytes finds nothing.
    /// </summary>
    private const string ApkPath = "/TiltTrace-Bridge.apk";
    private const string ApkResource = "TiltTrace-Bridge.apk";
    private readonly LocalDiagnostics _log;
    private readonly int _port;
    /// <summary>
    /// All three are set by Start; a non-null _loop marks the server as running.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Read on each page request; null shows an empty code.
    /// </summary>
    public string? CurrentPairingCode { get; set; }
    public string CurrentHostAddress { get; set; } = "127.0.0.1";

    public ApkDeliveryService(LocalDiagnostics log, int port = 28792) { _log = log; _port = port; }

    public void Start()
    {
        // A repeated Start does nothing until DisposeAsync clears _loop.
        if (_loop is not null) return;
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        _cts = new CancellationTokenSource();
        // AcceptAsync returns its task at its first await and keeps running in the background.
        _loop = AcceptAsync(_cts.Token);
    }

    public string GetPrimaryDownloadUrl(string? code, string hostIp) => $"http://{hostIp}:{_port}/?code={code}&host={hostIp}";

    public static byte[] GenerateQrCodePng(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        // Level M lets a QR code be read with about 15% of it damaged; pixelsPerModule sets the
        // PNG's size.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    /// <summary>The companion APK embedded in this assembly, or null when the build holds none.</summary>
    public byte[]? GetApkBytes()
    {
        // Each call reads the whole APK into a new array.
        using var stream = typeof(ApkDeliveryService).Assembly.GetManifestResourceStream(ApkResource);
        if (stream is null) return null;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>Installs the APK on the first device adb lists and says in one line how that went.</summary>
    public async Task<string> InstallViaAdbAsync()
    {
        var adb = FindAdb();
        if (adb is null) return "adb was not found · install Android platform-tools or add adb to PATH";
        var apk = GetApkBytes();
        if (apk is null) return "This build holds no companion APK to install";
        // Only standard output is needed to list devices.
        var (_, devices, _) = await RunAsync(adb, "devices");
        // Lines after the header read "<serial>\tdevice" for a phone that allowed USB debugging.
        var serial = devices.Split('\n').Skip(1).Select(x => x.Trim().Split('\t')).FirstOrDefault(x => x.Length == 2 && x[1] == "device")?[0];
        if (serial is null) return "No Android device found · connect the phone by USB and allow USB debugging";
        // A fixed file name, overwritten on each install.
        var file = Path.Combine(Path.GetTempPath(), "TiltTrace-Bridge.apk");
        await File.WriteAllBytesAsync(file, apk);
        // -s targets the chosen device; -r reinstalls over an existing copy. Success needs exit
        // code 0 and "Success" in the output, and a failure reports standard error when there is
        // any.
        var (exitCode, output, error) = await RunAsync(adb, $"-s {serial} install -r \"{file}\"");
        return exitCode == 0 && output.Contains("Success")
            ? $"TiltTrace Bridge installed on {serial}"
            : $"adb install failed: {(string.IsNullOrWhiteSpace(error) ? output : error).Trim()}";
    }

    private static string? FindAdb()
    {
        // PATH folders are searched first, then platform-tools under ANDROID_HOME,
        // ANDROID_SDK_ROOT and the default SDK folder; the first adb file that exists wins.
        var name = OperatingSystem.IsWindows() ? "adb.exe" : "adb";
        var sdkRoots = new[] { Environment.GetEnvironmentVariable("ANDROID_HOME"), Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk") };
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(sdkRoots.Where(x => !string.IsNullOrEmpty(x)).Select(x => Path.Combine(x!, "platform-tools")))
            .Select(x => Path.Combine(x, name))
            .FirstOrDefault(File.Exists);
    }

    private static async Task<(int ExitCode, string Output, string Error)> RunAsync(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
        // Both streams are read before waiting for exit, so adb cannot stall on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }

    private async Task AcceptAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // A failed accept is logged and the loop goes on; only cancellation ends it.
            try { _ = ServeAsync(await _listener!.AcceptTcpClientAsync(token), token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { await _log.WriteAsync("ApkServer", "Accepting a phone connection failed.", ex); }
        }
    }

    /// <summary>Answers one request and closes; an error is logged and the server keeps serving.</summary>
    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                // leaveOpen keeps the stream usable for the response after the reader is disposed.
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                // "GET /TiltTrace-Bridge.apk?x=1 HTTP/1.1" yields "/TiltTrace-Bridge.apk"; a
                // missing or one-word request line yields "/".
                var target = (await reader.ReadLineAsync(token) ?? "").Split(' ') is [_, var path, ..] ? path.Split('?')[0] : "/";
                // Headers are skipped up to the blank line or the end of the stream.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(token))) { }
                // The APK is loaded only for its own path; without one that path gets the 404.
                var apk = target == ApkPath ? GetApkBytes() : null;
                var (status, type, body) = target switch
                {
                    "/" => ("200 OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page())),
                    ApkPath when apk is not null => ("200 OK", "application/vnd.android.package-archive", apk),
                    _ => ("404 Not Found", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found")),
                };
                // Connection: close holds each connection to a single request.
                var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), token);
                await stream.WriteAsync(body, token);
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested) { await _log.WriteAsync("ApkServer", "Serving a phone request failed.", ex); }
    }

    private string Page()
    {
        // Encoding makes the values show as text inside the markup.
        var code = WebUtility.HtmlEncode(CurrentPairingCode ?? "");
        var host = WebUtility.HtmlEncode(CurrentHostAddress);
        return $"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><title>TiltTrace Bridge</title></head>
            <body>
            <h1>TiltTrace Bridge</h1>
            <p>Pairing code: <strong>{code}</strong></p>
            <p>PC address: <strong>{host}</strong></p>
            <p><a href="{ApkPath}">Download the TiltTrace Bridge app (APK)</a></p>
            <p>Install the app, open it and enter the pairing code and PC address above.</p>
            </body></html>
            """;
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing before Start or on a second call.
        if (_cts is null) return;
        _cts.Cancel();
        // Stopping the listener ends a pending accept.
        _listener?.Stop();
        // Whatever the loop threw is ignored during shutdown.
        if (_loop is not null) { try { await _loop; } catch { } }
        _cts.Dispose(); _cts = null; _loop = null;
    }
}
