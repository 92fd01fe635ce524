/*
 * Drives the updater against a throwaway game install built in a temporary folder. Each test makes
 * an Install, may break one part of it, and calls Write to produce the zip archive and job.json.
 * It then calls QuarivexUpdate.Main or QuarivexUpdate.Apply with the job path. Assertions check
 * the game folder, the recovery copies in the cache, install-result.json and the exact exception
 * messages. Some tests copy /bin/sleep to the game exe's path so that a process running that exe
 * exists while the updater works.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The tests start processes named like the game, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A game folder and a cache in a temporary folder. Write builds the archive from Entries and
/// the job file from Job, filling in what the test left unset.
/// </summary>
sealed class Install : IDisposable {
    public const string Exe = "Quarivex Club The Game.exe", Pck = "Quarivex Club The Game.pck", Prefix = "Quarivex Club The Game/";
    /// <summary>
    /// A Guid in "N" format is 32 hex digits with no dashes, so every Install gets its own folder
    /// and tests never share files.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "quarivex-test-" + Guid.NewGuid().ToString("N"));
    public string Game, Cache;
    public readonly List<KeyValuePair<string, byte[]>> Entries = new List<KeyValuePair<string, byte[]>>();
    /// <summary>
    /// The version matches the "1.2.4\n" written to update-version.txt. Tests that need a real
    /// process replace pid with that process's id.
    /// </summary>
    public readonly UpdateJob Job = new UpdateJob { version = "1.2.4", pid = int.MaxValue };

    public Install() {
        // Game and Cache are sibling folders under Root. They are not readonly because one break
        // moves Cache into the game folder before Write.
        Game = Path.Combine(Root, "game"); Cache = Path.Combine(Root, "cache");
        Directory.CreateDirectory(Game);
        File.WriteAllText(Path.Combine(Game, Exe), "old exe");
        File.WriteAllText(Path.Combine(Game, Pck), "old pck");
        File.WriteAllText(Path.Combine(Game, "saves.txt"), "saves");
        // The exe entry is added first, so Entries[0] is the exe. GameIsRelaunchedInSafeGraphics
        // replaces it by that index.
        Add(Prefix + Exe, "new exe"); Add(Prefix + Pck, "new pck");
        Add(Prefix + "Quarivex Update.exe", "new updater"); Add(Prefix + "update-version.txt", "1.2.4\n");
    }

    public string JobPath { get { return Path.Combine(Cache, "job.json"); } }
    public string Result { get { return File.ReadAllText(Path.Combine(Cache, "install-result.json")); } }
    public void Add(string name, string text) { Entries.Add(new KeyValuePair<string, byte[]>(name, Encoding.UTF8.GetBytes(text))); }
    public string Read(string rel) { return File.ReadAllText(Path.Combine(Game, rel)); }

    public void Write() {
        Directory.CreateDirectory(Cache);
        // The ?? keeps any target or archive a break has already set, and fills in only unset
        // values.
        Job.target = Job.target ?? Game;
        Job.archive = Job.archive ?? Path.Combine(Cache, "windows-update.zip");
        using (ZipArchive zip = new ZipArchive(File.Create(Job.archive), ZipArchiveMode.Create))
            foreach (KeyValuePair<string, byte[]> entry in Entries)
                using (Stream stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
        // The hash is taken after the using block has closed the zip, so it covers the finished
        // file. The bytes 0xAB 0x01 give "AB-01", which becomes "ab01". The ?? keeps the all-zero
        // hash set by "wrong sha256".
        using (FileStream stream = File.OpenRead(Job.archive))
        using (SHA256 sha = SHA256.Create())
            Job.sha256 = Job.sha256 ?? BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        // The job is serialized from UpdateJob's fields, including any values a break changed.
        using (FileStream output = File.Create(JobPath))
            new DataContractJsonSerializer(typeof(UpdateJob)).WriteObject(output, Job);
    }

    /// <summary>
    /// Write must run first because Apply reads job.json and the archive. The default status
    /// callback discards the text.
    /// </summary>
    public void Apply(Action<string> status = null) { Write(); QuarivexUpdate.Apply(JobPath, status ?? (text => { })); }

    /// <summary>Every file below the game folder with its content.</summary>
    public string Snapshot() {
        // Sorting the paths makes two snapshots comparable, so a refused job can be shown to leave
        // every file and its content unchanged.
        return String.Join("\n", Directory.GetFiles(Game, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + "=" + File.ReadAllText(f)));
    }

    /// <summary>Starts a copy of /bin/sleep placed at the game exe's path: seen as the running game.</summary>
    public Process StartGame(int seconds) {
        string path = Path.Combine(Game, Exe);
        // The copy overwrites because the constructor already wrote "old exe" there.
        File.Copy("/bin/sleep", path, true);
        Process game = Process.Start(new ProcessStartInfo(path, seconds.ToString()) { UseShellExecute = false });
        // Until the child has run its exe, it is still seen as a copy of this test's runtime.
        for (int i = 0; i < 100 && game.MainModule.FileName != path; i++) { Thread.Sleep(20); game.Refresh(); }
        // The wait gives up after 100 tries of 20 ms and returns the process either way.
        return game;
    }

    /// <summary>
    /// An IOException during cleanup is ignored, so Dispose does not replace the test's own
    /// failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

public class UpdateTests {
    [Fact]
    public void WrongArgumentsExitWithTwo() {
        // Main expects exactly one argument. Both zero and two arguments return 2.
        Assert.Equal(2, QuarivexUpdate.Main(new string[0]));
        Assert.Equal(2, QuarivexUpdate.Main(new[] { "a.json", "b.json" }));
    }

    [Fact]
    public void WindowInstallsTheUpdate() {
        using (Install install = new Install()) {
            install.Write();
            Assert.Equal(0, QuarivexUpdate.Main(new[] { install.JobPath }));
            Assert.Equal("new exe", install.Read(Install.Exe));
            Assert.Equal("new pck", install.Read(Install.Pck));
            Assert.Equal("new updater", install.Read("Quarivex Update.exe"));
            Assert.Equal("saves", install.Read("saves.txt"));
            // Replaced files are copied to cache/recovery. saves.txt is not in the archive and is
            // left as it was.
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(install.Cache, "recovery", Install.Exe)));
            Assert.Equal("old pck", File.ReadAllText(Path.Combine(install.Cache, "recovery", Install.Pck)));
            Assert.Equal("{\"status\":\"installed\"}", install.Result);
            // A successful install deletes the archive.
            Assert.False(File.Exists(install.Job.archive));
        }
    }

    /// <summary>
    /// Each action breaks one rule of an otherwise valid install. The keys must match the rule
    /// names in the InlineData of BadJobOrArchiveIsRefused.
    /// </summary>
    static readonly Dictionary<string, Action<Install>> Breaks = new Dictionary<string, Action<Install>> {
        { "cache inside the target", i => i.Cache = Path.Combine(i.Game, "cache") },
        { "archive misnamed", i => i.Job.archive = Path.Combine(i.Cache, "update.zip") },
        { "pck missing", i => File.Delete(Path.Combine(i.Game, Install.Pck)) },
        { "version malformed", i => i.Job.version = "1.2" },
        { "wrong sha256", i => i.Job.sha256 = new string('0', 64) },
        { "entry outside the prefix", i => i.Add("LISEZ-MOI.txt", "x") },
        { "entry with a backslash", i => i.Add(Install.Prefix + "outils\\lire_pdf.ps1", "x") },
        { "directory entry", i => i.Add(Install.Prefix + "outils/", "") },
        { "repeated entry", i => i.Add(Install.Prefix + Install.Pck, "again") },
        { "no version file", i => i.Entries.RemoveAll(e => e.Key.EndsWith("update-version.txt")) },
        { "other version", i => i.Job.version = "1.2.5" },
        { "target through a link", i => {
            i.Job.target = Path.Combine(i.Root, "link");
            // This creates Root/link as a relative symbolic link to game, so the target reaches
            // the game folder only through the link.
            Process.Start(new ProcessStartInfo("ln", "-s game link") { WorkingDirectory = i.Root, UseShellExecute = false }).WaitForExit();
        } },
    };

    [Theory]
    [InlineData("cache inside the target", "Dossier de mise à jour invalide.")]
    [InlineData("archive misnamed", "Dossier de mise à jour invalide.")]
    [InlineData("pck missing", "Installation du jeu introuvable.")]
    [InlineData("version malformed", "Informations de mise à jour invalides.")]
    [InlineData("wrong sha256", "Le fichier téléchargé n’est pas valide.")]
    [InlineData("entry outside the prefix", "Archive incompatible.")]
    [InlineData("entry with a backslash", "Archive incompatible.")]
    [InlineData("directory entry", "Contenu inattendu dans l’archive.")]
    [InlineData("repeated entry", "Contenu inattendu dans l’archive.")]
    [InlineData("no version file", "Archive incomplète.")]
    [InlineData("other version", "Version du téléchargement incorrecte.")]
    [InlineData("target through a link", "Dossier redirigé : installation annulée.")]
    public void BadJobOrArchiveIsRefused(string rule, string message) {
        using (Install install = new Install()) {
            // The break runs before Write so that the archive, hash and job file all reflect it.
            Breaks[rule](install);
            install.Write();
            // The snapshot is taken after Write. When the cache is moved inside the game folder,
            // job.json and the archive appear in both snapshots.
            string before = install.Snapshot();
            Assert.Equal(message, Assert.Throws<IOException>(() => QuarivexUpdate.Apply(install.JobPath, text => { })).Message);
            Assert.Equal(before, install.Snapshot());
        }
    }

    [Fact]
    public void FailedInstallIsRolledBack() {
        using (Install install = new Install()) {
            // A leftover pending file stops the exe, which is installed last, after the .pck.
            File.WriteAllText(Path.Combine(install.Game, Install.Exe + ".bsc-pending"), "left over");
            install.Add(Install.Prefix + "LISEZ-MOI.txt", "new");
            Assert.Equal("Une installation précédente est à vérifier.", Assert.Throws<IOException>(() => install.Apply()).Message);
            Assert.Equal("old pck", install.Read(Install.Pck));
            Assert.Equal("old exe", install.Read(Install.Exe));
            Assert.False(File.Exists(Path.Combine(install.Game, "LISEZ-MOI.txt")));
            Assert.False(File.Exists(Path.Combine(install.Game, "update-version.txt")));
            Assert.Equal("{\"status\":\"failed\"}", install.Result);
            // The archive is kept after a failed install, unlike after a success.
            Assert.True(File.Exists(install.Job.archive));
        }
    }

    [Fact]
    public void ClosingGameIsWaitedFor() {
        using (Install install = new Install())
        using (Process game = install.StartGame(2)) {
            // The process sleeps for 2 seconds. Apply returns only after it has exited, and then
            // the exe is replaced.
            install.Job.pid = game.Id;
            install.Apply();
            Assert.True(game.HasExited);
            Assert.Equal("new exe", install.Read(Install.Exe));
        }
    }

    [Fact]
    public void GameOfAnotherProgramOrInstallIsRefused() {
        using (Install install = new Install()) {
            // The test runtime's own pid is refused because that process is not running the game's
            // exe.
            install.Job.pid = Process.GetCurrentProcess().Id;
            Assert.Contains("ne correspond pas", Assert.Throws<IOException>(() => install.Apply()).Message);
        }
        using (Install install = new Install())
        using (Process game = install.StartGame(30)) {
            // The job keeps pid at int.MaxValue, so the game running from this install is not the
            // one named. The finally kills the 30-second sleep so it does not outlive the test.
            try { Assert.Contains("Une autre fenêtre", Assert.Throws<IOException>(() => install.Apply()).Message); }
            finally { game.Kill(); game.WaitForExit(); }
        }
    }

    [Fact]
    public void GameIsRelaunchedInSafeGraphics() {
        using (Install install = new Install()) {
            // The fake exe entry is replaced with the bytes of the built QuarivexGame program, so
            // the relaunch actually writes arguments.txt.
            install.Entries[0] = new KeyValuePair<string, byte[]>(Install.Prefix + Install.Exe, File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Install.Exe)));
            install.Job.restart = true; install.Job.safe_graphics = true;
            install.Apply();
            string written = Path.Combine(install.Game, "arguments.txt");
            // This polls up to 200 times at 100 ms, about 20 seconds, for the relaunched game to
            // write its arguments.
            for (int i = 0; i < 200 && !File.Exists(written); i++) Thread.Sleep(100);
            // The expected text is the arguments joined by spaces: "--" followed by
            // "--safe-graphics".
            Assert.Equal("-- --safe-graphics", File.ReadAllText(written));
        }
    }

    [Fact]
    public void SecondUpdaterOnTheSameInstallIsRefused() {
        using (Install install = new Install()) {
            Exception second = null;
            // The status callback runs inside the first Apply. Its first call starts a second
            // Apply on another thread and joins it, so the second one runs while the first is
            // still in progress. The null check stops later calls from starting more threads.
            install.Apply(text => {
                if (second != null) return;
                Thread other = new Thread(() => {
                    // If the second Apply returns without throwing, second is set to an exception
                    // whose message lacks "déjà en cours", so the assertion fails.
                    try { QuarivexUpdate.Apply(install.JobPath, ignored => { }); second = new Exception("not refused"); }
                    catch (Exception error) { second = error; }
                });
                other.Start(); other.Join();
            });
            Assert.Contains("déjà en cours", second.Message);
            // The first updater still finishes its install after refusing the second one.
            Assert.Equal("new exe", install.Read(Install.Exe));
        }
    }
}
