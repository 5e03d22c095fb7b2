/*
 * Tests drive LauncherForm through reflection on its private fields and methods. They set the
 * game-path text box, await InstallSelectedReleaseAsync, and then check the status label, the
 * install button and the files on disk. Each test gets a fresh temporary game folder, which
 * Dispose removes. The constructor deletes the saved launcher settings so no test sees a folder or
 * version remembered by an earlier one. ReleaseFeedTests imports the static helpers at the bottom.
 */
using System.IO.Compression;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestCompass.Launcher.Tests;

public sealed class LauncherFormTests : IDisposable
{
    /// <summary>
    /// Entry paths of the two TOC files a complete release archive holds; the feed tests reuse them
    /// to build their archives.
    /// </summary>
    internal const string Toc = "QuestCompass/QuestCompass.toc";
    internal const string DataToc = "QuestCompass_Data/QuestCompass_Data.toc";
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own empty game folder, and
    /// entry-counting assertions see only what that test made.
    /// </summary>
    private readonly string _game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"qc-game-{Guid.NewGuid():N}")).FullName;

    public LauncherFormTests() => File.Delete(Path.Combine(Application.LocalUserAppDataPath, "launcher-settings.json"));

    public void Dispose() => Directory.Delete(_game, recursive: true);

    [Fact]
    public async Task InstallsBundledReleaseIntoTheClassicBetaAddOnsFolder()
    {
        // The stale old.lua inside an existing QuestCompass folder checks that installing replaces
        // the whole folder rather than merging into it.
        var addOns = Path.Combine(_game, "_classic_beta_", "Interface", "AddOns");
        Directory.CreateDirectory(Path.Combine(addOns, "QuestCompass"));
        File.WriteAllText(Path.Combine(addOns, "QuestCompass", "old.lua"), "old");
        var form = NewForm();

        await Install(form, _game);

        Assert.StartsWith("Установка завершена.", Status(form));
        Assert.True(File.Exists(Path.Combine(addOns, "QuestCompass", "QuestCompass.toc")));
        Assert.True(File.Exists(Path.Combine(addOns, "QuestCompass_Data", "QuestCompass_Data.toc")));
        // Names are sorted so the comparison does not depend on file system listing order; exactly
        // the two addon folders may remain.
        Assert.Equal(["QuestCompass", "QuestCompass_Data"], Directory.GetFileSystemEntries(addOns).Select(Path.GetFileName).OrderBy(name => name));
        Assert.False(File.Exists(Path.Combine(addOns, "QuestCompass", "old.lua")));
    }

    [Fact]
    public void BrowseButtonLiesInsideItsPanelRightOfTheFolderBox()
    {
        var form = NewForm();
        var gamePath = Field<TextBox>(form, "_gamePath");
        // Single fails the test unless exactly one button with the browse caption shares the
        // folder box's parent.
        var browse = gamePath.Parent!.Controls.OfType<Button>().Single(button => button.Text == "Обзор…");

        Assert.True(gamePath.Parent.ClientRectangle.Contains(browse.Bounds), $"{browse.Bounds} outside {gamePath.Parent.ClientRectangle}");
        Assert.True(gamePath.Right < browse.Left);
    }

    [Fact]
    public async Task RemembersGameFolderAndInstalledVersionAcrossStarts()
    {
        // Only _classic_beta_ exists, so the first install must create Interface/AddOns beneath it
        // and save the folder and version.
        Directory.CreateDirectory(Path.Combine(_game, "_classic_beta_"));
        await Install(NewForm(), _game);

        // A second form must read back what the first saved: the path, a disabled button naming
        // version 1.8.0, and an already-installed status if install is called anyway.
        var restarted = NewForm();
        var installButton = Field<Button>(restarted, "_installButton");
        Assert.Equal(_game, Field<TextBox>(restarted, "_gamePath").Text);
        Assert.Equal("Установлен 1.8.0", installButton.Text);
        Assert.False(installButton.Enabled);

        await Call(restarted, "InstallSelectedReleaseAsync");
        Assert.StartsWith("Аддон уже установлен.", Status(restarted));
    }

    /// <summary>
    /// Each row gives what to create, which folder to choose and where AddOns should end up. For
    /// example, with an empty WoW.exe in the game root and "" chosen, the addon lands in
    /// Interface/AddOns under that root.
    /// </summary>
    [Theory]
    [InlineData("Interface/AddOns", "Interface/AddOns", "Interface/AddOns")]
    [InlineData("Interface", "Interface", "Interface/AddOns")]
    [InlineData("Wow.exe", "", "Interface/AddOns")]
    public async Task MapsTheChosenFolderToItsAddOnsFolder(string made, string chosen, string addOns)
    {
        // Rows naming an .exe create an empty file instead of a directory.
        if (made.EndsWith(".exe"))
        {
            File.WriteAllText(Path.Combine(_game, made), string.Empty);
        }
        else
        {
            Directory.CreateDirectory(Path.Combine(_game, made));
        }

        var form = NewForm();
        // Path.Combine(_game, "") returns _game itself, so an empty chosen value selects the game
        // root.
        await Install(form, Path.Combine(_game, chosen));

        Assert.StartsWith("Установка завершена.", Status(form));
        Assert.True(File.Exists(Path.Combine(_game, addOns, "QuestCompass", "QuestCompass.toc")));
    }

    [Theory]
    [InlineData("unrelated", "Выберите папку _classic_beta_, папку с WoW.exe или Interface\\AddOns.")]
    [InlineData("", "Укажите существующую папку WoW Forever.")]
    public async Task RefusesFoldersThatAreNoGameFolder(string chosen, string message)
    {
        Directory.CreateDirectory(Path.Combine(_game, "unrelated"));
        var form = NewForm();

        // The empty row is passed through as an empty path instead of being combined with the game
        // folder.
        await Install(form, chosen.Length == 0 ? chosen : Path.Combine(_game, chosen));

        Assert.Equal(message, Status(form));
        // Only the pre-made unrelated folder may exist afterwards, proving a refused folder gets
        // nothing written to it.
        Assert.Equal([Path.Combine(_game, "unrelated")], Directory.GetFileSystemEntries(_game, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Each row holds the expected message followed by archive entry names: a parent-directory
    /// escape, a rooted path, a foreign addon, a missing data folder, and a data folder without its
    /// TOC.
    /// </summary>
    [Theory]
    [InlineData("Архив содержит небезопасный путь.", Toc, DataToc, "QuestCompass/../evil.txt")]
    [InlineData("Архив содержит небезопасный путь.", Toc, DataToc, "/QuestCompass/rooted.txt")]
    [InlineData("В архиве найдены файлы вне папок аддона.", Toc, DataToc, "Other/Other.toc")]
    [InlineData("Архив не содержит обе папки QuestCompass.", Toc)]
    [InlineData("В архиве отсутствует QuestCompass_Data или его TOC-файл.", Toc, "QuestCompass_Data/readme.txt")]
    public void RefusesUnsafeOrIncompleteArchivesLeavingAddOnsAsItWas(string message, params string[] entries)
    {
        var addOns = Directory.CreateDirectory(Path.Combine(_game, "AddOns")).FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(addOns, "QuestCompass")).FullName, "old.lua"), "old");

        // InstallArchive is private and static and takes the archive bytes and the AddOns path.
        // Reflection wraps whatever it throws in a TargetInvocationException, so the inner
        // exception carries the message.
        var error = Assert.Throws<TargetInvocationException>(() =>
            typeof(LauncherForm).GetMethod("InstallArchive", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Zip(entries), addOns]));

        Assert.Equal(message, Assert.IsType<InvalidDataException>(error.InnerException).Message);
        // The tree must be exactly the old QuestCompass folder and its old.lua, so a refused
        // archive neither removes nor adds files.
        Assert.Equal([Path.Combine(addOns, "QuestCompass"), Path.Combine(addOns, "QuestCompass", "old.lua")],
            Directory.GetFileSystemEntries(addOns, "*", SearchOption.AllDirectories).OrderBy(path => path));
    }

    internal static LauncherForm NewForm()
    {
        // With AutoInstall off, creating the form does not install a WinForms synchronization
        // context on the test thread; continuations posted there would not run because no message
        // loop is pumped.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        return new LauncherForm();
    }

    internal static T Field<T>(LauncherForm form, string name) =>
        (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    internal static string Status(LauncherForm form) => Field<Label>(form, "_status").Text;

    /// <summary>
    /// The invoked method must return a Task, which the caller awaits; an exception thrown before
    /// its first await arrives wrapped in TargetInvocationException instead.
    /// </summary>
    internal static Task Call(LauncherForm form, string method, params object[] arguments) =>
        (Task)typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, arguments)!;

    /// <summary>
    /// Mimics a user typing a folder and pressing install.
    /// </summary>
    internal static Task Install(LauncherForm form, string gamePath)
    {
        Field<TextBox>(form, "_gamePath").Text = gamePath;
        return Call(form, "InstallSelectedReleaseAsync");
    }

    /// <summary>
    /// Writes each entry's own name as its content, so later tests can tell installed files apart
    /// by reading them. The archive is disposed in the inner block before ToArray so its central
    /// directory is already written.
    /// </summary>
    internal static byte[] Zip(params string[] entries)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var entry in entries)
            {
                // Disposing each writer closes the entry stream before the next CreateEntry, as a
                // ZipArchive in Create mode allows only one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write(entry);
            }
        }

        return stream.ToArray();
    }
}
