/*
 * Tests the update check and feed install against an HTTPS manifest served by a bash script on a
 * free local port. The constructor writes a 1.9.0 release archive to a temporary folder, starts
 * the script with that archive, the version and the port, and waits until the port accepts
 * connections. Dispose kills the server and deletes the folder. Checked points the form's private
 * manifest URL at the server and awaits CheckForUpdatesAsync. The tests rewrite manifest.json in
 * the same folder to change what is served.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;
using static QuestCompass.Launcher.Tests.LauncherFormTests;

namespace QuestCompass.Launcher.Tests;

/// <summary>Runs the launcher against the release feed stand-in in stubs/release-feed, on localhost.</summary>
public sealed class ReleaseFeedTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"qc-feed-{Guid.NewGuid():N}")).FullName;
    private readonly string _url;
    private readonly Process _server;

    public ReleaseFeedTests()
    {
        // Same settings reset as LauncherFormTests, so a version recorded by another test cannot
        // make 1.9.0 look already installed.
        File.Delete(Path.Combine(Application.LocalUserAppDataPath, "launcher-settings.json"));
        // The extra Compass.lua entry distinguishes this release from the bundled one once
        // installed.
        File.WriteAllBytes(Path.Combine(_folder, "QuestCompass-1.9.0.zip"), Zip(Toc, DataToc, "QuestCompass/Compass.lua"));
        // Binding port 0 lets the OS pick a free port; the listener is stopped so the script can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var script = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "release-feed", "serve.sh");
        _server = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{_folder}/QuestCompass-1.9.0.zip\" 1.9.0 {port}") { UseShellExecute = false })!;
        _url = $"https://localhost:{port}/manifest.json";
        // Attempts 0 to 99 that fail are caught and followed by a 200 ms sleep, about 20 seconds
        // in all. At attempt 100, or once the server process has exited, the filter stops matching
        // and the SocketException fails the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("localhost", port);
                break;
            }
            catch (SocketException) when (attempt < 100 && !_server.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public void Dispose()
    {
        _server.Kill();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task OffersANewerFeedVersion()
    {
        // Feed version 1.9.0 is newer than the bundled 1.8.0, so the button must offer the update.
        var form = await Checked(NewForm(), _url);

        Assert.Equal("Обновить до 1.9.0", Field<Button>(form, "_installButton").Text);
    }

    [Fact]
    public async Task InstallsTheFeedUpdateOverTheInstalledReleaseAndRecordsItsVersion()
    {
        // Parent turns the created _classic_beta_ folder back into the game root that install
        // expects.
        var game = Directory.CreateDirectory(Path.Combine(_folder, "game", "_classic_beta_")).Parent!.FullName;
        var form = NewForm();
        // Installs the bundled 1.8.0 first, then checks the feed and installs 1.9.0 over it.
        await Install(form, game);

        await Install(await Checked(form, _url), game);

        var addOns = Path.Combine(game, "_classic_beta_", "Interface", "AddOns");
        Assert.Equal("QuestCompass/Compass.lua", File.ReadAllText(Path.Combine(addOns, "QuestCompass", "Compass.lua")));
        Assert.Equal(DataToc, File.ReadAllText(Path.Combine(addOns, "QuestCompass_Data", "QuestCompass_Data.toc")));
        // A fresh form must report 1.9.0, showing the feed version was saved rather than the
        // bundled one.
        Assert.Equal("Установлен 1.9.0", Field<Button>(NewForm(), "_installButton").Text);
    }

    [Fact]
    public async Task RefusesAFeedPackageWhoseHashDiffersBeforeExtracting()
    {
        var game = Directory.CreateDirectory(Path.Combine(_folder, "game", "_classic_beta_")).Parent!.FullName;
        var form = await Checked(NewForm(), _url);
        // Overwrites the archive after the check, so the downloaded bytes no longer match the
        // checksum the check obtained; install must refuse before creating Interface.
        File.WriteAllBytes(Path.Combine(_folder, "QuestCompass-1.9.0.zip"), Zip(Toc, DataToc));

        await Install(form, game);

        Assert.Equal("Не удалось установить аддон: Контрольная сумма архива не совпадает.", Status(form));
        Assert.False(Directory.Exists(Path.Combine(game, "_classic_beta_", "Interface")));
    }

    [Fact]
    public async Task ReportsBadFeedsAndClearsAnOfferThatIsNoLongerNewer()
    {
        var manifest = Path.Combine(_folder, "manifest.json");
        var served = File.ReadAllText(manifest);
        // 64 hex characters is the length of a SHA-256 hex digest; the second row appends a 0 to
        // make 65.
        var hash = new string('a', 64);
        var form = NewForm();
        var installButton = Field<Button>(form, "_installButton");
        // Each manifest breaks one rule: a plain-HTTP download link, a wrong hash length, or a
        // non-numeric version. Each must report a feed error and leave the button offering the
        // bundled 1.8.0.
        foreach (var (feed, error) in new[]
        {
            ($$"""{ "version": "1.9.0", "downloadUrl": "http://localhost/QuestCompass-1.9.0.zip", "sha256": "{{hash}}" }""", "Ссылка на архив должна использовать HTTPS."),
            ($$"""{ "version": "1.9.0", "downloadUrl": "QuestCompass-1.9.0.zip", "sha256": "{{hash}}0" }""", "SHA-256 архива в ленте обновлений некорректен."),
            ($$"""{ "version": "1.9.x", "downloadUrl": "QuestCompass-1.9.0.zip", "sha256": "{{hash}}" }""", "Номер версии в ленте обновлений некорректен."),
        })
        {
            File.WriteAllText(manifest, feed);
            await Checked(form, _url);
            Assert.Equal($"Ошибка в ленте обновлений: {error}", Status(form));
            Assert.Equal("Установить 1.8.0", installButton.Text);
        }

        // Restoring the served manifest brings back the 1.9.0 offer, so the next check can show
        // that offer being withdrawn.
        File.WriteAllText(manifest, served);
        await Checked(form, _url);
        // Matching 1.9.0 together with its closing quote changes only the JSON string value ending
        // there. The download name QuestCompass-1.9.0.zip is left alone because .zip follows the
        // number. A feed at 1.8.0 equals the bundled version, so the offer is cleared.
        File.WriteAllText(manifest, served.Replace("1.9.0\"", "1.8.0\""));
        await Checked(form, _url);
        Assert.Equal("Установить 1.8.0", installButton.Text);
        Assert.Equal("Публичный релиз доступен для установки.", Status(form));

        // A manifest URL on the reserved releases.example host is expected to produce the
        // not-yet-configured status.
        await Checked(form, "https://releases.example/manifest.json");
        Assert.StartsWith("Лента обновлений ещё не настроена.", Status(form));
    }

    private static async Task<LauncherForm> Checked(LauncherForm form, string manifestUrl)
    {
        // _manifestUrl is private and instance-level, so it is set through reflection before every
        // check.
        typeof(LauncherForm).GetField("_manifestUrl", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, manifestUrl);
        await Call(form, "CheckForUpdatesAsync", false);
        return form;
    }
}
