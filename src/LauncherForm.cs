/*
 * Installs a two-folder game addon from a zip shipped beside the executable, or from a newer
 * package named by an HTTPS update feed. On start the form builds its controls, reads the feed
 * address from appsettings.json, and reads the game folder and installed version from a per-user
 * JSON file. It checks the feed once it is shown. The update check stores a pending version,
 * package address and SHA-256 together. Install uses that package or falls back to the bundled
 * zip, checks the hash, extracts to a staging folder and swaps the addon folders in with backup
 * and rollback. The status label reports every outcome, and SetBusy gates both buttons while work
 * runs.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuestCompass.Launcher;

public sealed class LauncherForm : Form
{
    /// <summary>
    /// Both folder names must appear as archive roots, each must hold a .toc file named after
    /// itself, and both are moved as a pair during install.
    /// </summary>
    private static readonly string[] AddonFolderNames = ["QuestCompass", "QuestCompass_Data"];
    /// <summary>
    /// One shared client serves both the feed and package requests. The 30-second timeout surfaces
    /// as TaskCanceledException, which both network paths catch and report.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private const string BundledVersion = "1.8.0";
    /// <summary>
    /// Expected SHA-256 of the bundled zip, in hex. VerifyHash compares it against the bytes read
    /// from BundledPackagePath.
    /// </summary>
    private const string BundledSha256 = "57f14f0615a2d382e5d88365ec27cb992ec289136debfc6697958bce58fb3b1e";
    /// <summary>
    /// Caps the downloaded package. It is checked against Content-Length when that header is sent,
    /// and again while streaming, because the header can be missing.
    /// </summary>
    private const long MaximumPackageSize = 104_857_600; // 100 MiB
    /// <summary>
    /// Caps the sum of the uncompressed lengths declared by the archive entries, checked before
    /// each entry is written.
    /// </summary>
    private const long MaximumExtractedSize = 262_144_000; // 250 MiB
    /// <summary>
    /// Resolved against AppContext.BaseDirectory, so the zip has to ship in a downloads folder next
    /// to the launcher.
    /// </summary>
    private const string BundledPackagePath = @"downloads\QuestCompass-1.8.0.zip";

    /// <summary>
    /// True once settings or a finished install record a version. Together with _availableVersion
    /// it decides whether the install button is enabled.
    /// </summary>
    private bool _hasInstalledRelease;
    /// <summary>
    /// These three are set together by a successful update check and cleared together after an
    /// install or an up-to-date result. Install treats the run as an update only when all three are
    /// non-null.
    /// </summary>
    private string? _availableVersion;
    private Uri? _availablePackageUri;
    private string? _availablePackageHash;

    private readonly TextBox _gamePath = new();
    private readonly Label _status = new();
    private readonly Label _version = new();
    private readonly Button _installButton = new();
    private readonly Button _checkButton = new();
    /// <summary>
    /// Comes from appsettings.json. It stays empty when that file or its property is missing, and
    /// the update check then reports the feed as not configured.
    /// </summary>
    private string _manifestUrl = string.Empty;
    /// <summary>
    /// Starts at the bundled version, so before any install the feed is compared against what would
    /// be installed from the bundled zip.
    /// </summary>
    private string _installedVersion = BundledVersion;

    private const string SettingsFileName = "launcher-settings.json";

    public LauncherForm()
    {
        Text = "QuestCompass Launcher";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 530);
        Size = new Size(780, 590);
        BackColor = Color.FromArgb(16, 22, 20);
        ForeColor = Color.FromArgb(240, 241, 233);
        Font = new Font("Segoe UI", 9F);

        // The interface must exist before LoadSettings, because loading writes into the path box,
        // the version label and the install button.
        BuildInterface();
        LoadSettings();
        // The startup check passes false so it runs even before a game folder is chosen. The
        // button-driven check requires a valid folder.
        Shown += async (_, _) => await CheckForUpdatesAsync(requireGamePath: false);
    }

    private void BuildInterface()
    {
        // Three fixed-height rows (header, folder controls, status) and a last row that takes the
        // remaining height for the footer.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(32, 24, 32, 24), BackColor = BackColor };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var header = new Panel { Dock = DockStyle.Fill };
        var title = new Label { Text = "QuestCompass", AutoSize = true, Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold), ForeColor = Color.FromArgb(198, 226, 138), Location = new Point(0, 0) };
        var subtitle = new Label { Text = "Публичный установщик аддона для WoW Forever", AutoSize = true, ForeColor = Color.FromArgb(157, 169, 160), Location = new Point(3, 48) };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        root.Controls.Add(header, 0, 0);

        var folderPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18), BackColor = Color.FromArgb(23, 30, 27) };
        root.Controls.Add(folderPanel, 0, 1);
        var label = new Label { Text = "Папка клиента WoW Forever", AutoSize = true, ForeColor = Color.FromArgb(200, 209, 199), Location = new Point(18, 18) };
        _gamePath.SetBounds(18, 48, 520, 34);
        _gamePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _gamePath.BackColor = Color.FromArgb(13, 18, 16);
        _gamePath.ForeColor = ForeColor;
        _gamePath.BorderStyle = BorderStyle.FixedSingle;
        var browse = CreateButton("Обзор…", false);
        browse.SetBounds(548, 47, 120, 36);
        browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        browse.Click += BrowseForGameFolder;

        _version.Text = $"В комплекте: GPL-релиз {BundledVersion}";
        _version.AutoSize = true;
        _version.ForeColor = Color.FromArgb(198, 226, 138);
        _version.Location = new Point(18, 97);
        _installButton.Text = $"Установить {BundledVersion}";
        _installButton.SetBounds(18, 124, 190, 39);
        // The lambdas are awaited inside async event handlers. SetBusy disables the buttons during
        // the work, so a second click cannot start overlapping runs.
        _installButton.Click += async (_, _) => await InstallSelectedReleaseAsync();
        _checkButton.Text = "Проверить обновления";
        _checkButton.SetBounds(218, 124, 190, 39);
        _checkButton.Click += async (_, _) => await CheckForUpdatesAsync(requireGamePath: true);

        folderPanel.Controls.Add(label);
        folderPanel.Controls.Add(_gamePath);
        folderPanel.Controls.Add(browse);
        folderPanel.Controls.Add(_version);
        folderPanel.Controls.Add(_installButton);
        folderPanel.Controls.Add(_checkButton);

        var statusPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 12), BackColor = Color.FromArgb(27, 37, 30) };
        _status.Text = "Выберите папку игры. Текущий аддон бесплатный и продолжит работать независимо от подписки.";
        _status.Dock = DockStyle.Fill;
        _status.ForeColor = Color.FromArgb(207, 218, 204);
        _status.AutoEllipsis = true;
        statusPanel.Controls.Add(_status);
        root.Controls.Add(statusPanel, 0, 2);

        var footer = new Panel { Dock = DockStyle.Fill };
        var license = new Label { Text = "QuestCompass распространяется по GPLv3. Лаунчер устанавливает публичные релизы и не блокирует аддон.", AutoSize = false, Dock = DockStyle.Top, Height = 42, ForeColor = Color.FromArgb(131, 145, 135) };
        var safety = new Label { Text = "Перед установкой закройте игру. Архив содержит QuestCompass и QuestCompass_Data.", AutoSize = false, Dock = DockStyle.Top, Height = 28, ForeColor = Color.FromArgb(131, 145, 135) };
        // Top-docked controls are laid out starting from the last one added, so the license line
        // added second ends up above the safety line.
        footer.Controls.Add(safety);
        footer.Controls.Add(license);
        root.Controls.Add(footer, 0, 3);
    }

    /// <summary>
    /// The primary flag chooses the light-on-dark or dark-on-light palette. UseVisualStyleBackColor
    /// is turned off so the custom BackColor is actually drawn.
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(198, 226, 138) : Color.FromArgb(31, 41, 35),
            ForeColor = primary ? Color.FromArgb(23, 32, 20) : Color.FromArgb(226, 233, 224),
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
    }

    private void BrowseForGameFolder(object? sender, EventArgs e)
    {
        // The dialog only preselects the current text when it names an existing folder. Otherwise
        // it opens with no preselection.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите папку WoW Forever или папку _classic_beta_",
            SelectedPath = Directory.Exists(_gamePath.Text) ? _gamePath.Text : string.Empty
        };

        if (dialog.ShowDialog(this) is DialogResult.OK)
        {
            _gamePath.Text = dialog.SelectedPath;
            // The choice is saved at once, so the folder survives a restart even if no install
            // follows.
            SaveSettings();
            _status.Text = "Папка выбрана. Нажмите «Установить», чтобы добавить обе папки аддона.";
        }
    }

    private async Task InstallSelectedReleaseAsync()
    {
        // With a release recorded and no pending update there is nothing newer to install. The
        // bundled zip is used only when nothing has been installed yet.
        if (_hasInstalledRelease && _availableVersion is null)
        {
            _status.Text = "Аддон уже установлен. Сначала проверьте обновления, чтобы установить более новую версию.";
            return;
        }

        // On failure TryGetAddonDirectory has already written the reason to the status label.
        if (!TryGetAddonDirectory(out var addonDirectory))
        {
            return;
        }

        // All three pending fields must be present. If any is missing, the bundled package and its
        // hash are used instead.
        var isUpdate = _availableVersion is not null && _availablePackageUri is not null && _availablePackageHash is not null;
        SetBusy(true, isUpdate
            ? $"Скачиваем и проверяем публичный релиз {_availableVersion}…"
            : "Проверяем архив и устанавливаем GPL-релиз…");
        try
        {
            var version = isUpdate ? _availableVersion! : BundledVersion;
            // The bundled file is read on a worker thread so the form stays responsive.
            var package = isUpdate
                ? await DownloadPackageAsync(_availablePackageUri!)
                : await Task.Run(() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, BundledPackagePath)));

            if (isUpdate)
            {
                // The hash is checked before any extraction, so a mismatched package never reaches
                // the disk.
                VerifyHash(package, _availablePackageHash!);
            }
            else
            {
                VerifyHash(package, BundledSha256);
            }

            // Extraction and the folder swap touch only the file system, so they run off the UI
            // thread. State and labels are updated afterwards, back on it.
            await Task.Run(() => InstallArchive(package, addonDirectory));
            _installedVersion = version;
            _hasInstalledRelease = true;
            // Clearing the pending update together with setting _hasInstalledRelease makes
            // SetBusy(false) disable the install button until a newer feed version is found.
            _availableVersion = null;
            _availablePackageUri = null;
            _availablePackageHash = null;
            _installButton.Text = $"Установлен {_installedVersion}";
            _version.Text = $"Установлен релиз {_installedVersion}";
            _status.Text = "Установка завершена. GPL-аддон останется работоспособным после окончания любых платных сервисов.";
            // Saving here records the installed version. On the next start LoadSettings restores
            // the installed state from it.
            SaveSettings();
        }
        catch (Exception exception) when (
            exception is IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            InvalidOperationException or
            HttpRequestException or
            TaskCanceledException)
        {
            // Only the listed exception types are reported here. Hash, size, path and
            // archive-layout failures all arrive as InvalidDataException carrying a readable
            // message.
            _status.Text = $"Не удалось установить аддон: {exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task CheckForUpdatesAsync(bool requireGamePath = true)
    {
        if (requireGamePath && !TryGetAddonDirectory(out _))
        {
            return;
        }

        // The manifest address must be absolute HTTPS, and hosts ending in .example are treated as
        // not configured, before any request is sent.
        if (!Uri.TryCreate(_manifestUrl, UriKind.Absolute, out var manifestUri) ||
            manifestUri.Scheme != Uri.UriSchemeHttps ||
            manifestUri.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase))
        {
            _status.Text = "Лента обновлений ещё не настроена. Замените YOUR-DOMAIN.example в appsettings.json на HTTPS-адрес сайта.";
            return;
        }

        SetBusy(true, "Проверяем публичную ленту обновлений…");
        try
        {
            var json = await HttpClient.GetStringAsync(manifestUri);
            // Property names match case-insensitively. A body of JSON null deserializes to null
            // and is turned into a format error.
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("Лента обновлений имеет неверный формат.");

            // Missing properties come through as null, so each is checked before parsing. Version
            // compares numerically: 1.10.0 parses as greater than 1.9.0, which a string comparison
            // would get wrong.
            if (string.IsNullOrWhiteSpace(manifest.Version) ||
                string.IsNullOrWhiteSpace(manifest.DownloadUrl) ||
                string.IsNullOrWhiteSpace(manifest.Sha256) ||
                !Version.TryParse(manifest.Version, out var availableVersion) ||
                !Version.TryParse(_installedVersion, out var installedVersion))
            {
                throw new InvalidDataException("Номер версии в ленте обновлений некорректен.");
            }

            // A relative DownloadUrl is resolved against the manifest address. For example,
            // files/pkg.zip next to a manifest in /releases/ becomes /releases/files/pkg.zip on
            // the same host. The result must still be HTTPS.
            if (!Uri.TryCreate(manifestUri, manifest.DownloadUrl, out var packageUri) || packageUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("Ссылка на архив должна использовать HTTPS.");
            }

            // Exactly 64 hex digits make 32 bytes, the SHA-256 length. This also guarantees that
            // Convert.FromHexString in VerifyHash will not throw on this value.
            if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("SHA-256 архива в ленте обновлений некорректен.");
            }

            // An equal or older feed version cancels any pending update. The labels then depend on
            // whether a release is already recorded.
            if (availableVersion <= installedVersion)
            {
                _availableVersion = null;
                _availablePackageUri = null;
                _availablePackageHash = null;
                _installButton.Text = _hasInstalledRelease ? $"Установлен {_installedVersion}" : $"Установить {BundledVersion}";
                _version.Text = _hasInstalledRelease
                    ? $"Установлен релиз {_installedVersion}"
                    : $"Последний публичный релиз: {manifest.Version}";
                _status.Text = _hasInstalledRelease
                    ? "Установлена актуальная публичная версия."
                    : "Публичный релиз доступен для установки.";
                return;
            }

            // Stored only after every check has passed, so install never sees a partly validated
            // package.
            _availableVersion = manifest.Version;
            _availablePackageUri = packageUri;
            _availablePackageHash = manifest.Sha256;
            _installButton.Text = $"Обновить до {manifest.Version}";
            _version.Text = $"Доступно обновление: {manifest.Version}";
            _status.Text = "Найдена новая публичная версия. Нажмите кнопку обновления для проверки и установки.";
        }
        catch (HttpRequestException exception)
        {
            _status.Text = $"Не удалось получить ленту обновлений: {exception.Message}";
        }
        catch (TaskCanceledException)
        {
            _status.Text = "Время ожидания ответа сервера обновлений истекло.";
        }
        catch (JsonException exception)
        {
            _status.Text = $"Не удалось прочитать ленту обновлений: {exception.Message}";
        }
        catch (InvalidDataException exception)
        {
            _status.Text = $"Ошибка в ленте обновлений: {exception.Message}";
        }
        catch (UnauthorizedAccessException exception)
        {
            _status.Text = $"Нет доступа к данным обновления: {exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Writes the reason to the status label and returns false on failure, so callers only need to
    /// stop.
    /// </summary>
    private bool TryGetAddonDirectory(out string addonDirectory)
    {
        addonDirectory = string.Empty;
        // The text is trimmed before the existence check, so surrounding spaces in the box do not
        // fail the lookup.
        var selectedPath = _gamePath.Text.Trim();
        if (!Directory.Exists(selectedPath))
        {
            _status.Text = "Укажите существующую папку WoW Forever.";
            return false;
        }

        try
        {
            addonDirectory = ResolveAddonDirectory(selectedPath);
            return true;
        }
        catch (ArgumentException exception)
        {
            _status.Text = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Maps the chosen folder to the AddOns directory. It accepts Interface\AddOns itself, an
    /// Interface folder, a folder containing _classic_beta_, or a client folder. A _classic_beta_
    /// subfolder is preferred over an executable or Interface folder beside it. Anything else
    /// throws ArgumentException, which TryGetAddonDirectory reports.
    /// </summary>
    private static string ResolveAddonDirectory(string selectedPath)
    {
        var full = Path.GetFullPath(selectedPath);
        var selectedName = new DirectoryInfo(full).Name;

        // Returned unchanged only when the folder is named AddOns and its parent is named
        // Interface, so a stray AddOns folder elsewhere falls through to the later checks.
        if (selectedName.Equals("AddOns", StringComparison.OrdinalIgnoreCase) &&
            (new DirectoryInfo(full).Parent?.Name.Equals("Interface", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return full;
        }

        if (selectedName.Equals("Interface", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(full, "AddOns");
        }

        var classicBeta = Path.Combine(full, "_classic_beta_");
        if (Directory.Exists(classicBeta))
        {
            return Path.Combine(classicBeta, "Interface", "AddOns");
        }

        if (selectedName.Equals("_classic_beta_", StringComparison.OrdinalIgnoreCase) ||
            File.Exists(Path.Combine(full, "Wow.exe")) ||
            File.Exists(Path.Combine(full, "WowT.exe")) ||
            Directory.Exists(Path.Combine(full, "Interface")))
        {
            // The Interface and AddOns folders do not need to exist yet. InstallArchive creates
            // the destination.
            return Path.Combine(full, "Interface", "AddOns");
        }

        throw new ArgumentException("Выберите папку _classic_beta_, папку с WoW.exe или Interface\\AddOns.");
    }

    /// <summary>
    /// Stages the new folders, moves any existing ones aside, then moves the staged ones in. On a
    /// failed swap it deletes whatever was moved in, moves the backups back and rethrows.
    /// </summary>
    private static void InstallArchive(byte[] package, string addonDirectory)
    {
        var destination = Path.GetFullPath(addonDirectory);
        Directory.CreateDirectory(destination);
        // Staging and backup folders live inside the destination so Directory.Move stays on one
        // volume, because a move across volumes throws IOException. Random GUID suffixes keep them
        // apart from the addon folders and from earlier runs.
        var staging = Path.Combine(destination, $".QuestCompass-stage-{Guid.NewGuid():N}");
        var backups = Path.Combine(destination, $".QuestCompass-backup-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(backups);
        var completed = false;

        try
        {
            using (var stream = new MemoryStream(package, writable: false))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ExtractValidatedArchive(archive, staging);
            }

            // Both folders must contain a .toc named after themselves, for example
            // QuestCompass/QuestCompass.toc, before anything already installed is touched.
            foreach (var folder in AddonFolderNames)
            {
                if (!File.Exists(Path.Combine(staging, folder, $"{folder}.toc")))
                {
                    throw new InvalidDataException($"В архиве отсутствует {folder} или его TOC-файл.");
                }
            }

            // These lists record exactly which moves succeeded, so the rollback undoes only those
            // moves.
            var movedToBackup = new List<string>();
            var movedIntoAddons = new List<string>();
            try
            {
                foreach (var folder in AddonFolderNames)
                {
                    var target = Path.GetFullPath(Path.Combine(destination, folder));
                    EnsureChildPath(destination, target);
                    if (Directory.Exists(target))
                    {
                        // The current folder is moved aside rather than deleted, which allows the
                        // rollback to restore it.
                        Directory.Move(target, Path.Combine(backups, folder));
                        movedToBackup.Add(folder);
                    }
                }

                foreach (var folder in AddonFolderNames)
                {
                    var source = Path.Combine(staging, folder);
                    var target = Path.GetFullPath(Path.Combine(destination, folder));
                    EnsureChildPath(destination, target);
                    Directory.Move(source, target);
                    movedIntoAddons.Add(folder);
                }

                completed = true;
            }
            catch
            {
                // The rollback runs in reverse order: it first removes new folders placed in
                // AddOns so their names are free, then moves backups into those names.
                foreach (var folder in movedIntoAddons)
                {
                    var target = Path.Combine(destination, folder);
                    if (Directory.Exists(target))
                    {
                        Directory.Delete(target, recursive: true);
                    }
                }

                foreach (var folder in movedToBackup)
                {
                    var backup = Path.Combine(backups, folder);
                    if (Directory.Exists(backup))
                    {
                        Directory.Move(backup, Path.Combine(destination, folder));
                    }
                }

                throw;
            }
        }
        finally
        {
            DeleteGeneratedDirectory(staging);
            // The backup folder is kept only if a failure left something in it, for example when a
            // rollback move itself threw, so the old files are not lost.
            if (completed || !Directory.EnumerateFileSystemEntries(backups).Any())
            {
                DeleteGeneratedDirectory(backups);
            }
        }
    }

    /// <summary>
    /// Each entry is checked before it is written. An entry name may not be absolute, contain a
    /// colon, or have . or .. segments. Its declared length must fit the remaining budget. Its
    /// first segment must be one of the two addon folders. After the loop, both folders must have
    /// been seen.
    /// </summary>
    private static void ExtractValidatedArchive(ZipArchive archive, string stagingDirectory)
    {
        var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long extractedSize = 0;

        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalised so the checks below see the same separators whichever
            // tool produced the archive.
            var normalized = entry.FullName.Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal) ||
                normalized.Contains(':') ||
                normalized.Split('/', StringSplitOptions.None).Any(part => part is "." or ".."))
            {
                throw new InvalidDataException("Архив содержит небезопасный путь.");
            }

            // Subtracting from the limit instead of adding to the total avoids overflow. With 200
            // MiB already counted and a 60 MiB entry, 60 > 250 − 200 = 50, so the entry is
            // rejected.
            if (entry.Length > MaximumExtractedSize - extractedSize)
            {
                throw new InvalidDataException("Размер распакованного архива превышает допустимый лимит.");
            }

            extractedSize += entry.Length;

            // Empty segments are dropped, so an entry named only "/" was already rejected above
            // and an empty name gives null here, which also fails.
            var root = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (root is null || !AddonFolderNames.Contains(root, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("В архиве найдены файлы вне папок аддона.");
            }

            seenRoots.Add(root);

            var destinationPath = Path.GetFullPath(Path.Combine(stagingDirectory, normalized.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved path is checked again after Path.GetFullPath, in addition to the
            // textual segment checks.
            EnsureChildPath(stagingDirectory, destinationPath);
            // Entries ending in a slash are directory records with no data.
            if (normalized.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            using var input = entry.Open();
            // CreateNew throws IOException when a file already exists, so an archive with two
            // entries resolving to the same path fails instead of silently overwriting one.
            using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }

        if (!AddonFolderNames.All(seenRoots.Contains))
        {
            throw new InvalidDataException("Архив не содержит обе папки QuestCompass.");
        }
    }

    private static void EnsureChildPath(string rootPath, string candidatePath)
    {
        // A trailing separator is added so a sibling sharing the prefix fails. For example,
        // C:\AddOns2\x does not start with C:\AddOns\, although it does start with C:\AddOns. The
        // comparison ignores case.
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(candidatePath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Путь установки выходит за пределы выбранной папки.");
        }
    }

    private static void VerifyHash(byte[] content, string expectedHash)
    {
        // The digests are compared in fixed time. A decoded hash of the wrong length simply
        // compares unequal.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(content), Convert.FromHexString(expectedHash)))
        {
            throw new InvalidDataException("Контрольная сумма архива не совпадает.");
        }
    }

    private static async Task<byte[]> DownloadPackageAsync(Uri packageUri)
    {
        // ResponseHeadersRead returns once headers arrive, so the size can be checked before the
        // body is read. A missing Content-Length makes the lifted comparison false, and the
        // streaming check below still applies.
        using var response = await HttpClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumPackageSize)
        {
            throw new InvalidDataException("Размер архива превышает допустимый лимит.");
        }

        using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }

            // The total is checked before each write. At 10 bytes under the limit, a full
            // 81,920-byte read is rejected rather than written.
            if (output.Length + read > MaximumPackageSize)
            {
                throw new InvalidDataException("Размер архива превышает допустимый лимит.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read));
        }

        return output.ToArray();
    }

    private static void DeleteGeneratedDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Defaults from appsettings.json are read first, then per-user settings. A folder that no
    /// longer exists is ignored. A version that does not parse leaves the launcher treating the
    /// addon as not installed.
    /// </summary>
    private void LoadSettings()
    {
        var builtInSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            if (File.Exists(builtInSettings))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(builtInSettings));
                if (document.RootElement.TryGetProperty("UpdateManifestUrl", out var manifestUrl))
                {
                    _manifestUrl = manifestUrl.GetString() ?? string.Empty;
                }
            }

            var settingsPath = Path.Combine(Application.LocalUserAppDataPath, SettingsFileName);
            if (File.Exists(settingsPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (document.RootElement.TryGetProperty("GamePath", out var gamePath))
                {
                    var value = gamePath.GetString();
                    if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value))
                    {
                        _gamePath.Text = value;
                    }
                }

                if (document.RootElement.TryGetProperty("InstalledVersion", out var installedVersion))
                {
                    var value = installedVersion.GetString();
                    if (!string.IsNullOrWhiteSpace(value) && Version.TryParse(value, out _))
                    {
                        _installedVersion = value;
                        _hasInstalledRelease = true;
                        _version.Text = $"Установлен релиз {_installedVersion}";
                        _installButton.Text = $"Установлен {_installedVersion}";
                    }
                }
            }
        }
        catch (JsonException exception)
        {
            _status.Text = $"Не удалось прочитать настройки: {exception.Message}";
        }
        catch (IOException exception)
        {
            _status.Text = $"Не удалось открыть настройки: {exception.Message}";
        }
        catch (UnauthorizedAccessException exception)
        {
            _status.Text = $"Нет доступа к настройкам: {exception.Message}";
        }

        // This runs after the catches too, so a bad settings file still leaves the button usable
        // whenever no release was recorded.
        _installButton.Enabled = !_hasInstalledRelease;
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Application.LocalUserAppDataPath);
            var settingsPath = Path.Combine(Application.LocalUserAppDataPath, SettingsFileName);
            // An empty version is written while nothing is installed. LoadSettings rejects blank
            // values, so the not-installed state survives the round trip.
            var settings = new LauncherSettings(_gamePath.Text, _hasInstalledRelease ? _installedVersion : string.Empty);
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
        }
        catch (IOException exception)
        {
            _status.Text = $"Не удалось сохранить папку игры: {exception.Message}";
        }
        catch (UnauthorizedAccessException exception)
        {
            _status.Text = $"Нет доступа для сохранения настроек: {exception.Message}";
        }
    }

    private void SetBusy(bool busy, string? message = null)
    {
        // The install button is enabled only when idle, and then only if nothing is installed or
        // an update is pending. This mirrors the early return in InstallSelectedReleaseAsync.
        _installButton.Enabled = !busy && (!_hasInstalledRelease || _availableVersion is not null);
        _checkButton.Enabled = !busy;
        // A null message keeps the current status, so the final SetBusy(false) does not overwrite
        // a result or error written just before it.
        _status.Text = message ?? _status.Text;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Feed shape: the three properties are bound by name, case-insensitively, and may come through
    /// as null when missing from the JSON.
    /// </summary>
    private sealed record ReleaseManifest(string Version, string DownloadUrl, string Sha256);
    private sealed record LauncherSettings(string GamePath, string InstalledVersion);
}
