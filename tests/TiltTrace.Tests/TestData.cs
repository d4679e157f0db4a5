using System.Net;
using System.Net.Sockets;
using TiltTrace.Core;
using TiltTrace.Infrastructure;

namespace TiltTrace.Tests;

/// <summary>Builders for synthetic captures and small test plumbing.</summary>
internal static class TestData
{
    public static HeartRateSample Hr(Guid session, double t, int bpm, double quality = 1) =>
        new(session, t, (long)(t * 1e9), DateTimeOffset.UnixEpoch.AddSeconds(t), bpm, [], "TEST", true, quality);

    public static ControllerSample Pad(Guid session, double t, double stick, double trigger = 0.5, ushort buttons = 0) =>
        new(session, t, (long)(t * 1e9), 0, 0, 0, 0, 0, 0, buttons, stick, trigger);

    public static GameEvent Event(Guid session, string type, double t) =>
        new(Guid.NewGuid(), session, type, t, (long)(t * 1e9), DateTimeOffset.UnixEpoch.AddSeconds(t), "match-1");

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "tilttrace-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static LocalDiagnostics Log() => new(TempFolder());

    public static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Waits until the condition holds, failing the test after the timeout.</summary>
    public static async Task WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(20);
        }
    }

    public static string FixtureRoot => Path.Combine(AppContext.BaseDirectory, "fixtures");

    /// <summary>
    /// A 120-second capture at 1 Hz: resting 70 BPM and steady input, a conceded goal at 60 s after
    /// which the heart rate jumps to 95 at 65 s and decays, the sticks turn erratic for 20 s, and a
    /// second goal is conceded at 90 s.
    /// </summary>
    public static SessionData TiltedSession()
    {
        var session = new SessionData();
        var id = session.SessionId;
        for (var t = 0; t <= 120; t++)
        {
            var bpm = t < 60 ? 70 : t <= 65 ? 70 + 5 * (t - 60) : (int)Math.Round(70 + 25 * Math.Exp(-(t - 65) / 8.0));
            session.HeartRateSamples.Add(Hr(id, t, bpm));
            var stick = t >= 60 && t <= 80 ? 2 + (t * 7) % 9 : 1.0;
            session.ControllerSamples.Add(Pad(id, t, stick, buttons: (ushort)(t % 3 == 0 ? 0x1000 : 0)));
        }
        session.GameEvents.Add(Event(id, "GoalConceded", 60));
        session.GameEvents.Add(Event(id, "GoalConceded", 90));
        return session;
    }
}
