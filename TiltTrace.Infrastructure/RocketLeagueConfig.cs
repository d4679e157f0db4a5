namespace TiltTrace.Infrastructure;

/// <summary>
/// Turns on Rocket League's Stats API by writing Port and PacketSendRate into
/// TAGame\Config\DefaultStatsAPI.ini of each install found, keeping the file's other lines.
/// </summary>
public static class RocketLeagueConfig
{
    private const string Section = "[TAGame.MatchStatsExporter_TA]";

    /// <summary>Throws when no install is found, or when the named install folder does not exist.</summary>
    public static void Enable(int port, int packetSendRate, string? installFolder = null)
    {
        var installs = (installFolder is null ? KnownInstallFolders() : [installFolder]).Where(Directory.Exists).ToArray();
        if (installs.Length == 0) throw new DirectoryNotFoundException("No Rocket League install was found in the Epic Games or Steam folders.");
        foreach (var install in installs)
        {
            var path = Path.Combine(install, "TAGame", "Config", "DefaultStatsAPI.ini");
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [Section];
            Set(lines, "Port", port);
            Set(lines, "PacketSendRate", packetSendRate);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
        }
    }

    private static IEnumerable<string> KnownInstallFolders()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var root in new[] { programFiles, programFilesX86 }.Where(x => x.Length > 0).Distinct())
        {
            yield return Path.Combine(root, "Epic Games", "rocketleague");
            yield return Path.Combine(root, "Steam", "steamapps", "common", "rocketleague");
        }
    }

    /// <summary>Replaces the key's line, else adds it under the section header (which is added when missing).</summary>
    private static void Set(List<string> lines, string key, int value)
    {
        var line = $"{key}={value}";
        var existing = lines.FindIndex(x => x.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) { lines[existing] = line; return; }
        var section = lines.FindIndex(x => x.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase));
        if (section < 0) { lines.Add(Section); section = lines.Count - 1; }
        lines.Insert(section + 1, line);
    }
}
