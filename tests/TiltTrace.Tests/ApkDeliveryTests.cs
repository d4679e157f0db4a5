/*
 * Exercises ApkDeliveryService end to end: the HTTP page it serves on a free loopback port, its QR
 * code image, and the adb install path under controlled environment variables. This build holds no
 * APK, so each APK route reports that it is absent.
 */
using System.Net;
using SkiaSharp;
using TiltTrace.Infrastructure;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class ApkDeliveryTests
{
    [Fact]
    public async Task The_phone_page_shows_code_and_address_and_the_apk_path_is_404_without_an_apk()
    {
        var port = FreeTcpPort();
        // The code and host set here are the values the page must echo back.
        await using var service = new ApkDeliveryService(Log(), port) { CurrentPairingCode = "314159", CurrentHostAddress = "127.0.0.1" };
        service.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var page = await http.GetStringAsync("/?code=314159&host=127.0.0.1");
        var apk = await http.GetAsync("/TiltTrace-Bridge.apk");
        var other = await http.GetAsync("/elsewhere");

        Assert.Contains("314159", page);
        Assert.Contains("127.0.0.1", page);
        Assert.Contains("href=\"/TiltTrace-Bridge.apk\"", page);
        // No APK bytes are bundled, which is why the page's download link leads to a 404.
        Assert.Null(service.GetApkBytes());
        Assert.Equal(HttpStatusCode.NotFound, apk.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
        // The download URL is the service root on its port, with the code and host as query
        // values.
        Assert.Equal($"http://127.0.0.1:{port}/?code=314159&host=127.0.0.1", service.GetPrimaryDownloadUrl("314159", "127.0.0.1"));
    }

    [Fact]
    public void The_pairing_qr_code_is_a_png()
    {
        var png = ApkDeliveryService.GenerateQrCodePng("http://127.0.0.1:28792/?code=314159&host=127.0.0.1", 6);

        using var bitmap = SKBitmap.Decode(png);
        Assert.NotNull(bitmap);
        // A QR code is square, so the decoded PNG must have equal sides.
        Assert.Equal(bitmap.Width, bitmap.Height);
        Assert.True(bitmap.Width > 100);
    }

    [Fact]
    public async Task Adb_install_says_when_adb_or_the_apk_is_missing()
    {
        // A stubs folder five directories above the test output folder.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        // PATH and the two SDK variables are process-wide, so they are saved here and restored in
        // finally to leave other tests unaffected.
        var saved = (Path: Environment.GetEnvironmentVariable("PATH"), Home: Environment.GetEnvironmentVariable("ANDROID_HOME"), Root: Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT"));
        var service = new ApkDeliveryService(Log());
        try
        {
            Environment.SetEnvironmentVariable("ANDROID_HOME", null);
            Environment.SetEnvironmentVariable("ANDROID_SDK_ROOT", null);
            // With an empty temporary folder as the only PATH entry and both SDK variables
            // cleared, there is nowhere to find adb.
            Environment.SetEnvironmentVariable("PATH", TempFolder());
            Assert.StartsWith("adb was not found", await service.InstallViaAdbAsync());

            // With the stubs folder on PATH, adb is found, so the missing APK becomes the reported
            // reason.
            Environment.SetEnvironmentVariable("PATH", stubs);
            Assert.Equal("This build holds no companion APK to install", await service.InstallViaAdbAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", saved.Path);
            Environment.SetEnvironmentVariable("ANDROID_HOME", saved.Home);
            Environment.SetEnvironmentVariable("ANDROID_SDK_ROOT", saved.Root);
        }
    }
}
