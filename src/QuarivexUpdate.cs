/*
 * Installs a game update described by a JSON job file. Main shows a small progress window and runs
 * Apply on a background worker, which reports status text back to the window. Apply takes a
 * per-installation named mutex, then ApplyExclusive does the work: it checks the job, the archive
 * hash and the folder layout, extracts allow-listed entries into a stage folder, and waits for the
 * game to exit. It then backs up the files it will overwrite into a recovery folder and swaps in
 * the new files. On any failure the swapped files are restored or removed in reverse order and
 * "failed" is written to install-result.json; on success "installed" is written, the archive is
 * deleted and the game is optionally relaunched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

/// <summary>
/// Data contract whose member names are the JSON keys; pid is the game process to wait for, and
/// restart and safe_graphics control the relaunch.
/// </summary>
[DataContract]
public sealed class UpdateJob {
    [DataMember] public string target;
    [DataMember] public string archive;
    [DataMember] public string sha256;
    [DataMember] public string version;
    [DataMember] public int pid;
    [DataMember] public bool restart;
    [DataMember] public bool safe_graphics;
}

public static class QuarivexUpdate {
    /// <summary>
    /// No BOM on write and throws on invalid bytes, so a malformed update-version.txt fails the
    /// read instead of being decoded loosely.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private const string Exe = "Quarivex Club The Game.exe";
    private const string Pck = "Quarivex Club The Game.pck";
    private const string Prefix = "Quarivex Club The Game/";
    /// <summary>
    /// Exact relative paths, with forward slashes as in zip entry names, that the archive may
    /// contain; they are matched ordinally and case-sensitively, and any other entry aborts the
    /// install.
    /// </summary>
    private static readonly string[] Allowed = new[] {
        Exe, Pck, "Quarivex Update.exe", "LISEZ-MOI.txt", "update-version.txt", "Quarivex Club.ico",
        "Demarrage compatible.cmd", "Ouvrir les diagnostics.cmd", "Activer les liens amis.cmd",
        "Activer les liens amis.ps1", "outils/lire_pdf.ps1", "runtime/pdf/pdfium.dll",
        "runtime/pdf/licenses/abseil.txt", "runtime/pdf/licenses/agg23.txt",
        "runtime/pdf/licenses/fast_float.txt", "runtime/pdf/licenses/freetype.txt",
        "runtime/pdf/licenses/icu.txt", "runtime/pdf/licenses/lcms.txt",
        "runtime/pdf/licenses/libjpeg_turbo.ijg", "runtime/pdf/licenses/libjpeg_turbo.md",
        "runtime/pdf/licenses/libopenjpeg.txt", "runtime/pdf/licenses/libpng.txt",
        "runtime/pdf/licenses/libtiff.txt", "runtime/pdf/licenses/llvm-libc.txt",
        "runtime/pdf/licenses/pdfium-binaries.txt", "runtime/pdf/licenses/pdfium.txt",
        "runtime/pdf/licenses/simdutf.txt", "runtime/pdf/licenses/zlib.txt"
    };

    private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
    private static bool Same(string a, string b) { return String.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Full normalizes and strips a trailing separator, and Below appends a separator to the
    /// parent, so C:\Game2 is not treated as below C:\Game.
    /// </summary>
    private static bool Below(string child, string parent) { return Full(child).StartsWith(Full(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Walks from the path up to the root (GetDirectoryName returns null there), throwing if any
    /// existing component is a reparse point such as a symlink or junction; missing components are
    /// skipped.
    /// </summary>
    private static void RejectLinks(string path) {
        for (string current = Full(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if (File.Exists(current) || Directory.Exists(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Dossier redirigé : installation annulée.");
    }

    /// <summary>
    /// Recursive delete is refused unless the folder is strictly inside parent and no component on
    /// the way is redirected.
    /// </summary>
    private static void DeleteOwn(string path, string parent) {
        if (!Below(path, parent)) throw new IOException("Dossier temporaire invalide.");
        RejectLinks(path);
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    /// <summary>
    /// Lowercase hex without dashes, the same form the job's sha256 must have, so plain string
    /// equality compares them.
    /// </summary>
    private static string Hash(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The status is built by concatenation; the only values passed here are "installed" and
    /// "failed".
    /// </summary>
    private static void Result(string cache, string value) {
        File.WriteAllText(Path.Combine(cache, "install-result.json"), "{\"status\":\"" + value + "\"}", Utf8);
    }

    /// <summary>
    /// The job is read here only to name the lock: the uppercased full target path is hashed, so
    /// the same folder written with different case or as a relative path maps to one mutex in the
    /// session-local namespace.
    /// </summary>
    public static void Apply(string jobPath, Action<string> status) {
        UpdateJob job;
        using (FileStream input = File.OpenRead(jobPath))
            job = (UpdateJob)new DataContractJsonSerializer(typeof(UpdateJob)).ReadObject(input);
        string lockName;
        using (SHA256 sha = SHA256.Create())
            lockName = BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(Full(job.target).ToUpperInvariant()))).Replace("-", "");
        using (Mutex instance = new Mutex(false, @"Local\QuarivexUpdate-" + lockName)) {
            bool owned = false;
            try {
                // WaitOne(0) does not block; an abandoned mutex is acquired by this thread anyway,
                // so it counts as owned.
                try { owned = instance.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException("Une mise à jour de ce jeu est déjà en cours.");
                ApplyExclusive(jobPath, status);
            } finally {
                // Released only when acquired, since ReleaseMutex throws for a mutex this thread
                // does not own.
                if (owned) instance.ReleaseMutex();
            }
        }
    }

    private static void ApplyExclusive(string jobPath, Action<string> status) {
        UpdateJob job;
        using (FileStream input = File.OpenRead(jobPath))
            job = (UpdateJob)new DataContractJsonSerializer(typeof(UpdateJob)).ReadObject(input);
        // cache is the job file's folder; stage gets a random name per run, while recovery is
        // reused and cleared each time.
        string cache = Full(Path.GetDirectoryName(jobPath));
        string target = Full(job.target);
        string archive = Full(job.archive);
        string stage = Path.Combine(cache, "stage-" + Guid.NewGuid().ToString("N"));
        string recovery = Path.Combine(cache, "recovery");
        // cache and target must be disjoint and the archive must be exactly
        // cache\windows-update.zip; e.g. target C:\Games\Q with cache C:\Games\Q\cache makes
        // Below(cache, target) true and is rejected.
        if (Same(cache, target) || Below(cache, target) || Below(target, cache) || !Same(archive, Path.Combine(cache, "windows-update.zip")))
            throw new IOException("Dossier de mise à jour invalide.");
        RejectLinks(cache); RejectLinks(target); RejectLinks(archive);
        if (!File.Exists(Path.Combine(target, Exe)) || !File.Exists(Path.Combine(target, Pck)))
            throw new IOException("Installation du jeu introuvable.");
        // Version must look like 1.4.2 or 1.4.2-beta, and the hash must be 64 lowercase hex
        // characters.
        if (job.pid <= 0 || !Regex.IsMatch(job.version ?? "", @"^\d+\.\d+\.\d+(-beta)?$") || !Regex.IsMatch(job.sha256 ?? "", @"^[a-f0-9]{64}$"))
            throw new IOException("Informations de mise à jour invalides.");
        status("Vérification du téléchargement…");
        // The compressed archive is capped at 250 MiB before it is hashed.
        if (new FileInfo(archive).Length > 250L * 1024 * 1024 || Hash(archive) != job.sha256)
            throw new IOException("Le fichier téléchargé n’est pas valide.");

        // replaced records swapped files in order for rollback; existed marks which of them have a
        // backup in recovery.
        List<string> replaced = new List<string>();
        HashSet<string> existed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool installed = false;
        Directory.CreateDirectory(stage);
        try {
            HashSet<string> entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string name = entry.FullName;
                    // Every entry must sit under the prefix folder and use forward slashes;
                    // directory entries such as the bare prefix give a relative name not in
                    // Allowed, so the archive may list only files.
                    if (!name.StartsWith(Prefix, StringComparison.Ordinal) || name.Contains("\\")) throw new IOException("Archive incompatible.");
                    string rel = name.Substring(Prefix.Length);
                    if (!Allowed.Contains(rel, StringComparer.Ordinal) || !entries.Add(rel)) throw new IOException("Contenu inattendu dans l’archive.");
                    // Sums the declared uncompressed sizes, aborting once they pass 500 MiB.
                    total += entry.Length;
                    if (total > 500L * 1024 * 1024) throw new IOException("Archive trop volumineuse.");
                    string dest = Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (!Below(dest, stage)) throw new IOException("Chemin de fichier invalide.");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, false);
                }
            if (!entries.Contains(Exe) || !entries.Contains(Pck) || !entries.Contains("Quarivex Update.exe") || !entries.Contains("update-version.txt"))
                throw new IOException("Archive incomplète.");
            // The archive's version file, trimmed, must equal the job version.
            if (File.ReadAllText(Path.Combine(stage, "update-version.txt"), Utf8).Trim() != job.version)
                throw new IOException("Version du téléchargement incorrecte.");
            status("Fermeture normale du jeu…");
            try {
                // GetProcessById throws ArgumentException when no process has that id, meaning the
                // game has already exited, so that case is ignored; otherwise it waits up to 60
                // seconds.
                using (Process previous = Process.GetProcessById(job.pid)) {
                    if (!Same(previous.MainModule.FileName, Path.Combine(target, Exe))) throw new IOException("Le jeu à fermer ne correspond pas à cette installation.");
                    if (!previous.WaitForExit(60000)) throw new IOException("Le jeu est encore ouvert. Ferme-le puis réessaie.");
                }
            } catch (ArgumentException) { }
            // Any other process with the game's name running this target's exe aborts, and an
            // unreadable module (Win32Exception) also aborts rather than being assumed closed.
            foreach (Process running in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
                using (running)
                    try { if (Same(running.MainModule.FileName, Path.Combine(target, Exe))) throw new IOException("Une autre fenêtre du jeu est ouverte."); }
                    catch (Win32Exception) { throw new IOException("Impossible de vérifier la fermeture du jeu."); }
            foreach (string rel in entries) RejectLinks(Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Creating and deleting a throwaway file checks that the target is writable before
            // anything is backed up.
            string probe = Path.Combine(target, ".quarivex-update-" + Guid.NewGuid().ToString("N"));
            using (File.Create(probe)) { }
            File.Delete(probe);
            DeleteOwn(recovery, cache); Directory.CreateDirectory(recovery);
            foreach (string rel in entries) {
                string current = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(current)) {
                    string saved = Path.Combine(recovery, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    File.Copy(current, saved); existed.Add(rel);
                }
            }
            status("Installation de la mise à jour…");
            // The pck gets key 0, other files 1 and the exe 2; OrderBy is stable, so the exe is
            // swapped only after every other file.
            foreach (string rel in entries.OrderBy(n => n == Pck ? 0 : n == Exe ? 2 : 1)) {
                string dest = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Each file is copied next to its destination and then swapped in by Replace or
                // Move; a pending file left by an earlier run stops the install, and the finally
                // removes this run's pending file if the swap failed.
                string pending = dest + ".bsc-pending";
                if (File.Exists(pending)) throw new IOException("Une installation précédente est à vérifier.");
                File.Copy(Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar)), pending);
                try {
                    if (File.Exists(dest)) File.Replace(pending, dest, null); else File.Move(pending, dest);
                    replaced.Add(rel);
                } finally { if (File.Exists(pending)) File.Delete(pending); }
            }
            // Re-hashes every installed file against its staged copy.
            foreach (string rel in entries)
                if (Hash(Path.Combine(target, rel)) != Hash(Path.Combine(stage, rel))) throw new IOException("Vérification après installation impossible.");
            Result(cache, "installed"); installed = true;
        } catch {
            // Walks the swapped files backwards, restoring backups for files that existed and
            // deleting ones that were newly added; files never swapped are left alone. The
            // exception is then rethrown.
            foreach (string rel in replaced.AsEnumerable().Reverse()) {
                string dest = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                if (existed.Contains(rel)) File.Copy(Path.Combine(recovery, rel.Replace('/', Path.DirectorySeparatorChar)), dest, true);
                else File.Delete(dest);
            }
            Result(cache, "failed"); throw;
        } finally { DeleteOwn(stage, cache); }
        // The archive is deleted only after success; the relaunch passes "-- --safe-graphics" when
        // requested.
        if (installed) {
            File.Delete(archive);
            if (job.restart) {
                status("Relancement du jeu…");
                Process.Start(new ProcessStartInfo(Path.Combine(target, Exe), job.safe_graphics ? "-- --safe-graphics" : "") { WorkingDirectory = target, UseShellExecute = false });
            }
        }
    }

    [STAThread]
    public static int Main(string[] args) {
        // Exit code 2 for a wrong argument count, 1 when the update failed, 0 otherwise.
        if (args.Length != 1) return 2;
        Application.EnableVisualStyles();
        using (Form window = new Form()) {
            window.Text = "Quarivex Club — Mise à jour"; window.Width = 480; window.Height = 155;
            window.StartPosition = FormStartPosition.CenterScreen; window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.MaximizeBox = false; window.MinimizeBox = false; window.ControlBox = false;
            Label label = new Label { Left = 20, Top = 20, Width = 430, Height = 45, Text = "Préparation…" };
            window.Controls.Add(label);
            window.Controls.Add(new ProgressBar { Left = 20, Top = 73, Width = 430, Height = 16, Style = ProgressBarStyle.Marquee });
            int result = 0;
            // Work starts once the window is shown; status text and the error box are marshalled
            // to the UI thread with Invoke, and closing the window on completion ends
            // Application.Run.
            window.Shown += delegate {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
                    try { Apply(args[0], text => window.Invoke((Action)(() => label.Text = text))); }
                    catch (Exception error) { result = 1; window.Invoke((Action)(() => MessageBox.Show(window, "La mise à jour n’a pas été installée. Tes sauvegardes sont conservées.\n\n" + error.Message, "Quarivex Club", MessageBoxButtons.OK, MessageBoxIcon.Information))); }
                };
                worker.RunWorkerCompleted += delegate { window.Close(); };
                worker.RunWorkerAsync();
            };
            Application.Run(window); return result;
        }
    }
}
