using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using FileLogger = TiltTrace.Infrastructure.LocalDiagnostics;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

/// <summary>
/// Media playback commands.
/// </summary>
public enum WindowsMediaCommand { PlayPause, Next, Previous, Stop }
