/*
 * Appends timestamped lines to a log file under the given root or under the user's application
 * data folder. The file name uses the UTC date at construction, so one instance keeps writing to
 * the same file.
 */
using System.Text;

namespace TiltTrace.Infrastructure;

/// <summary>Local diagnostics. No telemetry is transmitted.</summary>
public sealed class LocalDiagnostics
{
    private readonly string _logDirectory;
    public string CurrentLogPath { get; }
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalDiagnostics(string? root = null)
    {
        _logDirectory = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Studio", "TiltTrace", "logs");
        Directory.CreateDirectory(_logDirectory);
        CurrentLogPath = Path.Combine(_logDirectory, $"tilttrace-{DateTime.UtcNow:yyyyMMdd}.log");
    }

    public async Task WriteAsync(string area, string message, Exception? exception = null)
    {
        // Line breaks in the message become spaces, but the appended exception text is kept as is
        // and may span lines.
        var safe = message.Replace('\r', ' ').Replace('\n', ' ');
        var line = $"{DateTimeOffset.UtcNow:O} [{area}] {safe}{(exception is null ? "" : $" | {exception}")}{Environment.NewLine}";
        // The semaphore lets only one append run at a time within this instance.
        await _gate.WaitAsync();
        try { await File.AppendAllTextAsync(CurrentLogPath, line, Encoding.UTF8); }
        finally { _gate.Release(); }
    }
}
