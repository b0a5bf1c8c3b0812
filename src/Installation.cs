/*
 * Installs or repairs a game client in a folder named Cliente under a validated local base folder,
 * swapping it into place so that an interrupted run can be rolled back or finished. Run takes a
 * per-user mutex, calls Recover, fetches the release manifest and zip through Transfer, and hands
 * the zip to Apply. Apply extracts it to a stage folder, hashes the stage, copies personal files
 * from the old client into it, and moves the old client to a backup folder. It then moves the
 * stage into Cliente, re-verifies it and deletes the backup. A journal file and an ownership
 * registration in the root record each step so Recover can resume from either side of the swap.
 * Shortcut and Launch then use the launcher found in the committed client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

namespace CaltaTia.Installer {
    /// <summary>
    /// Each instance is bound to one root; Target is its Cliente subfolder, and the registration
    /// and journal files sit in Root beside it.
    /// </summary>
    internal sealed class Installation {
        /// <summary>
        /// LaunchFile tries PreferredLauncher before Launcher; Launcher is also the fallback name
        /// when no candidate exists.
        /// </summary>
        internal const string Launcher = "Obravex.exe", PreferredLauncher = "Obravex Launcher.exe";
        internal readonly string Root, Target;

        /// <summary>
        /// Used only by PhysicalFolder, together with GetFinalPathNameByHandle, to resolve the real
        /// path of an existing folder.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint size, uint flags);

        /// <summary>
        /// Stays null from the start of Apply until the swap is committed, so a failed run never
        /// leaves a report behind.
        /// </summary>
        internal RepairReport LastRepair { get; private set; }

        /// <summary>
        /// Walks the extracted stage recursively and records relative path, size and hash for every
        /// non-personal file; these records are the reference for both CheckFiles passes.
        /// </summary>
        private static List<ExpectedFile> Inventory(string stage, CancellationToken token) {
            var result = new List<ExpectedFile>();
            foreach (string path in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories)) {
                token.ThrowIfCancellationRequested();
                // Stage must have no trailing separator: for stage C:\G\stage-x and path
                // C:\G\stage-x\data\a.dat this yields data\a.dat.
                string rel = path.Substring(stage.Length + 1);
                if (!Personal(rel)) {
                    Paths.NoLinks(path);
                    result.Add(new ExpectedFile { Relative = rel, Size = new FileInfo(path).Length, Hash = Package.Hash(path) });
                }
            }
            return result;
        }

        /// <summary>
        /// Counts files absent from target as Missing and files whose size or hash differs as
        /// Changed; the hash is computed only when the sizes match, because the || stops early.
        /// </summary>
        private RepairReport CheckFiles(List<ExpectedFile> files, string target, CancellationToken token, IProgress<ProgressInfo> progress, bool final) {
            var report = new RepairReport();
            int reported = -1;
            foreach (ExpectedFile file in files) {
                token.ThrowIfCancellationRequested();
                string path = Paths.Within(target, file.Relative);
                Paths.NoLinks(path);
                if (!File.Exists(path)) report.Missing++;
                else if (new FileInfo(path).Length != file.Size || Package.Hash(path) != file.Hash) report.Changed++;
                report.Checked++;
                // The first pass runs from 85 to 90 and the final pass from 94 to 99; with 200
                // files, after 100 checks the first pass gives 85 + 100*5/200 = 87. Math.Max keeps
                // the divisor at least 1.
                int percent = (final ? 94 : 85) + report.Checked * 5 / Math.Max(1, files.Count);
                // Reporting only when the integer percent moves keeps thousands of files from
                // flooding the progress handler.
                if (progress != null && percent != reported) {
                    progress.Report(new ProgressInfo((final ? "Conferindo o reparo: " : "Verificando o cliente: ") + report.Checked + "/" + files.Count, percent, final));
                    reported = percent;
                }
            }
            // Only the final pass throws; Apply's catch then calls Recover, which puts the backup
            // back in place.
            if (final && (report.Missing != 0 || report.Changed != 0)) throw new InvalidDataException("A conferência final encontrou " + report.Missing + " arquivo(s) ausente(s) e " + report.Changed + " alterado(s). Isso acontece quando o antivírus remove um arquivo do jogo. Adicione a pasta do Obravex às exclusões do antivírus e instale novamente; a versão anterior foi restaurada.");
            return report;
        }

        /// <summary>
        /// The constructor only normalizes paths; Select and LoadPreferred run ValidateBase on the
        /// folder first, except for LoadPreferred's fallback to UserRoot.
        /// </summary>
        internal Installation(string root) {
            Root = Path.GetFullPath(root);
            Target = Paths.Within(Root, "Cliente");
        }

        internal static string UserRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaltaTia"); } }
        private string Registration { get { return Paths.Within(Root, ".caltatia-installation.json"); } }

        /// <summary>
        /// Case-insensitive containment test at a separator boundary: D:\Jogos\X is under D:\Jogos,
        /// but D:\Jogos2 is not. An empty parent returns false, so special folders that resolve to
        /// an empty path are skipped.
        /// </summary>
        private static bool Under(string path, string parent) {
            if (string.IsNullOrEmpty(parent)) return false;
            parent = Path.GetFullPath(parent).TrimEnd('\\');
            return path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up from path to the nearest existing folder and stacks the missing names, resolves
        /// that folder's physical path, then appends the names back. For D:\Jogos\Novo\Cliente with
        /// only D:\Jogos present, it pushes Cliente and Novo, resolves D:\Jogos and rebuilds the
        /// full path on top of it.
        /// </summary>
        private static string PhysicalFolder(string path) {
            var missing = new Stack<string>();
            string existing = path;
            while (!Directory.Exists(existing)) {
                // A file standing anywhere along the chain makes the destination unusable, so the
                // walk stops there.
                if (File.Exists(existing)) throw new InvalidDataException("Um arquivo ocupa parte do destino escolhido. Escolha outra pasta.");
                missing.Push(Path.GetFileName(existing));
                existing = Path.GetDirectoryName(existing);
                // Running out of parents without finding a folder means not even the drive root
                // exists.
                if (string.IsNullOrEmpty(existing)) throw new InvalidDataException("A unidade escolhida não está disponível.");
            }
            Paths.NoLinks(existing);
            // The folder is opened without requesting read or write access, only to ask the system
            // for its final path.
            using (SafeFileHandle handle = CreateFile(existing, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new IOException("Não foi possível validar a pasta escolhida.", new Win32Exception(Marshal.GetLastWin32Error()));
                var physical = new StringBuilder(1024);
                uint length = GetFinalPathNameByHandle(handle, physical, (uint)physical.Capacity, 0);
                // A zero result is a failure, and a result at or above the capacity means the
                // buffer was too small for the path.
                if (length == 0 || length >= physical.Capacity) throw new IOException("Não foi possível validar o caminho físico da pasta.");
                string current = physical.ToString();
                // After the extended-length prefix is removed, a network result no longer starts
                // with a drive letter and is rejected by the next check.
                if (current.StartsWith(@"\\?\", StringComparison.Ordinal)) current = current.Substring(4);
                if (!Regex.IsMatch(current, @"\A[A-Za-z]:\\")) throw new InvalidDataException("O destino precisa estar em uma unidade local.");
                while (missing.Count > 0) current = Path.Combine(current, missing.Pop());
                return current.TrimEnd('\\');
            }
        }

        /// <summary>
        /// Checks the typed path, then resolves its physical form and checks that again, because
        /// the resolved path can differ from the typed one. Returns the resolved folder with no
        /// trailing separator.
        /// </summary>
        private static string ValidateBase(string folder) {
            if (string.IsNullOrWhiteSpace(folder)) throw new InvalidDataException("Escolha uma pasta local para instalar.");
            // Forward slashes are accepted by turning them into backslashes before any pattern
            // test.
            string value = folder.Replace('/', '\\');
            if (!Regex.IsMatch(value, @"\A[A-Za-z]:\\") || value.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException("Escolha uma pasta em uma unidade local. Pastas de rede não são permitidas.");
            value = value.TrimEnd('\\');
            // After trimming, D:\ becomes D:, length 2, so a bare drive root is refused here.
            if (value.Length <= 2) throw new InvalidDataException("Escolha uma pasta dentro da unidade, como D:\\Jogos\\Obravex.");
            // Only the part after the drive prefix goes through Paths.Entry, since the colon of
            // the drive would not fit an entry name.
            Paths.Entry(value.Substring(3));
            value = Path.GetFullPath(value);
            // Resolves a name shaped like the stage folders Apply creates, so Paths.Within's
            // checks are applied to such a path before anything is written.
            Paths.Within(value, "stage-" + new string('a', 32));
            string drive = Path.GetPathRoot(value);
            DriveInfo info = new DriveInfo(drive);
            // Only fixed or removable drives that are ready are accepted; network, optical and RAM
            // drives are refused.
            if ((info.DriveType != DriveType.Fixed && info.DriveType != DriveType.Removable) || !info.IsReady) throw new InvalidDataException("A unidade escolhida não é uma unidade local disponível.");
            Paths.NoLinks(value);
            value = PhysicalFolder(value);
            drive = Path.GetPathRoot(value);
            if (value.Length <= 2) throw new InvalidDataException("Escolha uma pasta dentro da unidade.");
            Paths.Within(value, "stage-" + new string('a', 32));
            // Reserved names are combined with the drive of the resolved path, so they are matched
            // on the drive that will actually receive the files.
            foreach (string reserved in new[] { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "System Volume Information", "$Recycle.Bin", "Recovery", "Documents and Settings", "Config.Msi" })
                if (Under(value, Path.Combine(drive, reserved))) throw new InvalidDataException("Essa pasta é reservada pelo Windows. Escolha outra pasta para o jogo.");
            // Covers the same system locations as reported by the environment, which can lie
            // elsewhere than the fixed names above.
            foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData })
                if (Under(value, Environment.GetFolderPath(special))) throw new InvalidDataException("Essa pasta é reservada pelo Windows. Escolha outra pasta para o jogo.");
            Paths.NoLinks(value);
            if (File.Exists(value)) throw new InvalidDataException("O destino escolhido é um arquivo. Escolha uma pasta.");
            return value;
        }

        /// <summary>
        /// Accepts the registration only if it is at most 4096 bytes and holds exactly
        /// schemaVersion 1 and a root equal to this Root, ignoring case. Malformed JSON returns
        /// false instead of throwing.
        /// </summary>
        private bool Registered() {
            Paths.NoLinks(Registration);
            if (!File.Exists(Registration) || new FileInfo(Registration).Length > 4096) return false;
            try {
                var value = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 3 }.DeserializeObject(File.ReadAllText(Registration)) as Dictionary<string, object>;
                return value != null && value.Count == 2 && value.ContainsKey("schemaVersion") && value["schemaVersion"] is int && (int)value["schemaVersion"] == 1 && value.ContainsKey("root") && string.Equals(value["root"] as string, Root, StringComparison.OrdinalIgnoreCase);
            } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// A missing or empty Cliente folder is always accepted. A non-empty one must belong to
        /// this root or pass Package.Essentials; otherwise the call refuses, so files the installer
        /// did not place are never replaced.
        /// </summary>
        private void ValidateExisting() {
            Paths.NoLinks(Target);
            if (File.Exists(Target)) throw new InvalidDataException("Já existe um arquivo chamado Cliente nessa pasta. Escolha outro destino.");
            if (!Directory.Exists(Target) || !Directory.EnumerateFileSystemEntries(Target).Any()) return;
            Paths.CheckTree(Target);
            if (Registered()) return;
            try { Package.Essentials(Target); }
            catch (InvalidDataException) { throw new InvalidDataException("A pasta Cliente já contém arquivos que este instalador não reconhece. Escolha outra pasta-base para preservá-los."); }
        }
        /// <summary>
        /// With probe set, the root is created and a one-byte file is written, flushed and deleted
        /// to prove the folder is writable before any download starts.
        /// </summary>
        private void ValidateDestination(bool probe) {
            ValidateBase(Root);
            ValidateExisting();
            // An installer running from inside Cliente would itself be moved into the backup
            // during the swap.
            if (Under(Assembly.GetExecutingAssembly().Location, Target)) throw new IOException("Mova este instalador para fora da pasta Cliente e tente novamente.");
            EnsureClosed(Target);
            if (!probe) return;
            Directory.CreateDirectory(Root);
            Paths.NoLinks(Root);
            string test = Paths.Within(Root, ".write-test-" + Guid.NewGuid().ToString("N"));
            try { using (var stream = new FileStream(test, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.WriteByte(0); stream.Flush(true); } }
            finally { if (File.Exists(test)) Paths.DeleteOwned(Root, test); }
        }
        /// <summary>
        /// Validates the folder, binds an instance to the resolved path and proves it writable;
        /// this is the entry point for a newly chosen destination.
        /// </summary>
        internal static Installation Select(string baseFolder) { Installation installation = new Installation(ValidateBase(baseFolder)); installation.ValidateDestination(true); return installation; }
        /// <summary>
        /// Writes to a uniquely named temporary file, flushes it to disk, then replaces or moves it
        /// over path, so readers see either the old or the new complete file. The finally block
        /// removes the temporary file if the swap did not happen.
        /// </summary>
        private static void SaveJson(string path, string json) {
            Paths.NoLinks(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Paths.NoLinks(temporary);
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) Paths.DeleteOwned(Path.GetDirectoryName(path), temporary); }
        }
        /// <summary>
        /// Writes the ownership marker that Registered, ValidateExisting and Recover check; Apply
        /// writes it before the journal so a recovery after a crash is allowed to act.
        /// </summary>
        private void Register() { SaveJson(Registration, new JavaScriptSerializer().Serialize(new {schemaVersion = 1, root = Root})); }
        internal void Remember() { Remember(UserRoot); }
        /// <summary>
        /// Saves this root as the preferred destination, but only for a complete client with no
        /// unfinished journal; the preferences folder itself goes through ValidateBase.
        /// </summary>
        internal void Remember(string preferencesFolder) {
            ValidateDestination(false);
            Package.Essentials(Target);
            if (File.Exists(Journal)) throw new IOException("A instalação ainda precisa concluir a recuperação antes de lembrar o destino.");
            string owner = ValidateBase(preferencesFolder);
            SaveJson(Paths.Within(owner, "installer-location.json"), new JavaScriptSerializer().Serialize(new { schemaVersion = 1, root = Root }));
        }
        internal static Installation LoadPreferred() { return LoadPreferred(UserRoot); }
        /// <summary>
        /// Returns the saved root only if its Cliente folder exists, or if it is registered and has
        /// a journal waiting for Recover. Any validation or read failure in the listed exception
        /// types falls back to an instance at UserRoot.
        /// </summary>
        internal static Installation LoadPreferred(string preferencesFolder) {
            try {
                string owner = ValidateBase(preferencesFolder);
                string path = Paths.Within(owner, "installer-location.json");
                Paths.NoLinks(path);
                if (File.Exists(path) && new FileInfo(path).Length <= 4096) {
                    var value = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 3 }.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                    if (value != null && value.Count == 2 && value.ContainsKey("schemaVersion") && value["schemaVersion"] is int && (int)value["schemaVersion"] == 1 && value.ContainsKey("root")) {
                        var installation = new Installation(ValidateBase(value["root"] as string));
                        installation.ValidateExisting();
                        if (Directory.Exists(installation.Target) || (installation.Registered() && File.Exists(installation.Journal))) return installation;
                    }
                }
            } catch (InvalidDataException) {
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            } catch (NotSupportedException) {
            }
            return new Installation(UserRoot);
        }
        /// <summary>
        /// Scans running processes for the known client and updater names and refuses if one runs
        /// from inside target. The trailing backslash keeps a sibling such as Cliente2 from
        /// matching Cliente.
        /// </summary>
        internal static void EnsureClosed(string target) {
            string owner = Path.GetFullPath(target).TrimEnd('\\') + "\\";
            foreach (Process process in Process.GetProcesses()) using (process) {
                string name;
                // A process can exit during enumeration; reading its name then throws and it is
                // skipped.
                try { name = process.ProcessName; } catch (InvalidOperationException) { continue; }
                if (!name.Equals("Obravex", StringComparison.OrdinalIgnoreCase) && !name.Equals("CaltaTia", StringComparison.OrdinalIgnoreCase) && !name.Equals("Seltefen", StringComparison.OrdinalIgnoreCase) && !name.Equals("Obravex Launcher", StringComparison.OrdinalIgnoreCase) && !name.Equals("Caltatia Cliente 15.25", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("CaltatiaUpdater-", StringComparison.OrdinalIgnoreCase)) continue;
                // A matching process whose module path cannot be read is treated as possibly open,
                // so the call refuses rather than guess.
                try { if (process.MainModule.FileName.StartsWith(owner, StringComparison.OrdinalIgnoreCase)) throw new IOException("O cliente desta instalação está aberto. Feche o jogo e tente novamente."); }
                catch (Win32Exception) { throw new IOException("Não foi possível conferir um cliente aberto. Feche os clientes Obravex e tente novamente."); }
                catch (InvalidOperationException) { }
            }
        }
        /// <summary>
        /// Its presence means a swap began and Recover still has work to do.
        /// </summary>
        private string Journal { get { return Paths.Within(Root, "install-state.json"); } }
        /// <summary>
        /// Records the stage and backup folder names, whether a previous client existed, and
        /// whether the new one is committed. FileMode.Create overwrites a temporary file left
        /// behind by a crashed write.
        /// </summary>
        private void WriteJournal(string stage, string backup, bool previous, bool committed) {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"stage", stage}, {"backup", backup}, {"previous", previous}, {"committed", committed} });
            string temporary = Journal + ".tmp";
            Paths.NoLinks(temporary);
            Paths.NoLinks(Journal);
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                byte[] data = Encoding.UTF8.GetBytes(json);
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
            if (File.Exists(Journal)) File.Replace(temporary, Journal, null); else File.Move(temporary, Journal);
        }
        /// <summary>
        /// Does nothing when no journal exists; otherwise it requires the registration, checks the
        /// journal strictly and then rolls back or completes the last swap.
        /// </summary>
        internal void Recover() {
            ValidateDestination(true);
            Paths.NoLinks(Root);
            Directory.CreateDirectory(Root);
            EnsureClosed(Target);
            Paths.NoLinks(Journal);
            if (!File.Exists(Journal)) return;
            if (!Registered()) throw new InvalidDataException("Registro de propriedade da instalação ausente. Nenhuma pasta foi alterada.");
            // Size and shape checks come before any folder is touched, so a damaged journal leaves
            // every folder as it was.
            if (new FileInfo(Journal).Length > 4096) throw new InvalidDataException("O registro de recuperação precisa de revisão. A instalação anterior foi mantida.");
            var value = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Journal)) as Dictionary<string, object>;
            if (value == null || value.Count != 4 || !value.ContainsKey("stage") || !value.ContainsKey("backup") || !value.ContainsKey("previous") || !value.ContainsKey("committed") || !(value["previous"] is bool) || !(value["committed"] is bool)) throw new InvalidDataException("Registro de recuperação inválido.");
            string stage = value["stage"] as string, backup = value["backup"] as string;
            // The names must match the exact stage-/backup- plus 32 hex form that Apply generates,
            // so Paths.Within can only resolve folders directly inside Root.
            if (!Regex.IsMatch(stage ?? "", @"\Astage-[a-f0-9]{32}\z") || !Regex.IsMatch(backup ?? "", @"\Abackup-[a-f0-9]{32}\z")) throw new InvalidDataException("Caminho de recuperação recusado.");
            string stagePath = Paths.Within(Root, stage), backupPath = Paths.Within(Root, backup);
            Paths.CheckTree(Target); Paths.CheckTree(stagePath); Paths.CheckTree(backupPath);
            // Uncommitted with a backup: the backup is restored. Uncommitted, no previous client
            // and no stage left: the new Cliente came from this run and is removed. A previous
            // client expected but missing with no backup: stop without deleting anything.
            if (!(bool)value["committed"]) {
                if (Directory.Exists(backupPath)) {
                    string incomplete = Paths.Within(Root, "incompleto-" + Guid.NewGuid().ToString("N"));
                    // Personal files in the current Cliente are copied over the backup's copies
                    // before it is restored, so changes made since the backup was taken carry
                    // over.
                    if (Directory.Exists(Target)) Preserve(backupPath, CancellationToken.None);
                    // The half-installed client is moved aside rather than deleted first, so the
                    // backup can take the Cliente name at once and the aside copy is removed
                    // afterwards.
                    if (Directory.Exists(Target)) Directory.Move(Target, incomplete);
                    Directory.Move(backupPath, Target); if (Directory.Exists(incomplete)) Paths.DeleteOwned(Root, incomplete);
                } else if (!(bool)value["previous"] && !Directory.Exists(stagePath) && Directory.Exists(Target)) Paths.DeleteOwned(Root, Target);
                else if ((bool)value["previous"] && !Directory.Exists(Target)) throw new IOException("A recuperação automática não encontrou a versão anterior. Nenhuma outra pasta foi removida.");
            }
            // Reached both after a rollback and when the journal was already marked committed; in
            // either case the leftover stage, a committed swap's backup and the journal remain to be cleaned.
            if (Directory.Exists(stagePath)) Paths.DeleteOwned(Root, stagePath);
            // A backup still present at this point belongs to a committed swap and is no longer
            // needed.
            if (Directory.Exists(backupPath)) Paths.DeleteOwned(Root, backupPath);
            // The journal is deleted last, so a crash during cleanup makes the next Recover repeat
            // the cleanup.
            File.Delete(Journal);
        }

        /// <summary>
        /// Decides which files count as the user's own: settings, bot and minimap folders, some
        /// named configuration files and top-level .json or .txt files under data. For data/a.json
        /// no slash follows index 5, so it is personal; data/x/a.json is not.
        /// </summary>
        private static bool Personal(string relative) {
            string normalized = relative.Replace('\\', '/').ToLowerInvariant();
            return normalized.StartsWith("settings/") || normalized.StartsWith("bot/") ||
                   normalized.StartsWith("data/minimap/") || normalized.StartsWith("data/caltatia013/minimap/") ||
                   normalized == "minimap.otmm" || normalized == "data/minimap.otmm" || normalized == "renderizadores/preferencia.txt" ||
                   normalized == "instance-profile.txt" || normalized == "config.otml" || normalized == "config.ini" ||
                   (normalized.StartsWith("data/") && normalized.IndexOf('/', 5) < 0 && (normalized.EndsWith(".json") || normalized.EndsWith(".txt")));
        }
        /// <summary>
        /// Copies every personal file from the current Cliente into stage, overwriting the packaged
        /// copies. Does nothing when no client exists yet.
        /// </summary>
        private void Preserve(string stage, CancellationToken token) {
            Paths.CheckTree(Target);
            if (!Directory.Exists(Target)) return;
            string starter = Paths.Within(stage, "instance-profile.txt");
            // When the existing client has no instance profile, the packaged one is removed from
            // the stage, so the swap does not add a profile the user never had.
            if (!File.Exists(Paths.Within(Target, "instance-profile.txt")) && File.Exists(starter)) File.Delete(starter);
            foreach (string path in Directory.EnumerateFiles(Target, "*", SearchOption.AllDirectories)) {
                token.ThrowIfCancellationRequested();
                string relative = path.Substring(Target.Length + 1);
                if (!Personal(relative)) continue;
                // Each relative path goes through Paths.Entry before it is resolved under the
                // stage.
                string destination = Paths.Within(stage, Paths.Entry(relative));
                Paths.NoLinks(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(path, destination, true);
            }
        }
        /// <summary>
        /// Order matters: the earlier run is recovered first, the package is verified, and
        /// everything up to the journal write happens in the stage only, so cancelling before that
        /// point leaves Cliente untouched. The optional checkpoint callback is invoked right after
        /// each folder move.
        /// </summary>
        internal void Apply(string zip, Release release, CancellationToken token, IProgress<ProgressInfo> progress, Action<string> checkpoint = null) {
            LastRepair = null;
            // Recovers from an earlier interrupted run before creating another stage.
            Recover();
            Package.Verify(zip, release);
            token.ThrowIfCancellationRequested();
            // Fresh names for every run, in the exact form Recover accepts.
            string stage = "stage-" + Guid.NewGuid().ToString("N"), backup = "backup-" + Guid.NewGuid().ToString("N");
            string stagePath = Paths.Within(Root, stage), backupPath = Paths.Within(Root, backup);
            // Set only between the first journal write and the final cleanup; in that window a
            // failure calls Recover to undo the partial swap.
            bool changed = false;
            try {
                Package.Extract(zip, stagePath, token, progress);
                List<ExpectedFile> expected = Inventory(stagePath, token);
                // Compares the existing client against the new package before it is replaced;
                // these counts become the repair report.
                RepairReport report = CheckFiles(expected, Target, token, progress, false);
                // Leftover files in .caltatia-update are each counted as one pending item fixed by
                // the reinstall.
                foreach (string pending in new[] { "pending.json", "journal.json", "rejected.json" })
                    if (File.Exists(Paths.Within(Target, ".caltatia-update/" + pending))) report.Pending++;
                Preserve(stagePath, token);
                Package.Essentials(stagePath);
                token.ThrowIfCancellationRequested();
                EnsureClosed(Target);
                if (progress != null) progress.Report(new ProgressInfo("Concluindo a instalação…", 92, true));
                // The registration is written before the journal so Recover's ownership check
                // succeeds if the process dies during the swap.
                Register();
                bool previous = Directory.Exists(Target);
                WriteJournal(stage, backup, previous, false);
                changed = true;
                // On one volume both moves are renames, so the old client is never copied or
                // partly deleted.
                if (previous) Directory.Move(Target, backupPath);
                if (checkpoint != null) checkpoint("previous-moved");
                Directory.Move(stagePath, Target);
                if (checkpoint != null) checkpoint("current-moved");
                Package.Essentials(Target);
                // CancellationToken.None keeps a cancel request from interrupting the verification
                // once the new client is already in place.
                CheckFiles(expected, Target, CancellationToken.None, progress, true);
                // Marking the journal as committed before deleting the backup and the journal means
                // that if a crash hits in between, Recover keeps the new client and finishes the cleanup.
                WriteJournal(stage, backup, previous, true);
                // The committed journal is already on disk, so deleting the backup cannot lead
                // Recover to restore it.
                if (Directory.Exists(backupPath)) Paths.DeleteOwned(Root, backupPath);
                File.Delete(Journal);
                changed = false;
                // Written again after the swap so the registration also exists in the finished
                // state.
                Register();
                // The repair is reported only once it is committed, so a crash never leaves a
                // success message without a commit.
                LastRepair = report;
            } catch { if (changed) Recover(); throw; } finally { if (!File.Exists(Journal) && Directory.Exists(stagePath)) Paths.DeleteOwned(Root, stagePath); }
        }
        /// <summary>
        /// Runs the whole install on a thread-pool thread; the returned task faults with whatever
        /// RunLocked throws.
        /// </summary>
        internal Task Run(CancellationToken token, IProgress<ProgressInfo> progress) { return Task.Run(() => RunLocked(token, progress)); }
        private void RunLocked(CancellationToken token, IProgress<ProgressInfo> progress) {
            // The mutex name includes the user name, so one install runs per user session at a
            // time.
            using (var mutex = new Mutex(false, "Local\\CaltaTiaInstaller-" + Environment.UserName)) {
                bool owned;
                // WaitOne(0) does not wait; an abandoned mutex means an earlier installer ended
                // without releasing it, so ownership is taken over.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException("Outro instalador Obravex já está aberto.");
                try {
            // Completes or rolls back an interrupted run before a new download is placed in the
            // root.
            Recover();
            string zip = Paths.Within(Root, "download-" + Guid.NewGuid().ToString("N") + ".zip");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects are not followed and the response is not decompressed, so only the
            // requested bytes reach the file.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) })
            using (var downloadCancel = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                try {
                    // The 30-minute limit covers the manifest and the download; Apply receives the
                    // caller's token and is not bound by it.
                    downloadCancel.CancelAfter(TimeSpan.FromMinutes(30));
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Obravex-Installer/1.0");
                    if (progress != null) progress.Report(new ProgressInfo("Consultando a versão atual…", 0, false));
                    Release release = Transfer.Manifest(client, downloadCancel.Token).GetAwaiter().GetResult();
                    // Requires three times the release size plus 128 MB free: for a 500 MB
                    // release, 1500 + 128 = 1628 MB.
                    if (new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace < release.Size * 3 + 128L * 1024 * 1024) throw new IOException("Não há espaço livre suficiente para baixar e instalar o cliente.");
                    Transfer.Download(client, release, zip, downloadCancel.Token, progress).GetAwaiter().GetResult();
                    if (progress != null) progress.Report(new ProgressInfo("Conferindo a integridade do download…", 62, false));
                    // The downloaded zip is deleted in the finally block whether Apply succeeds or
                    // fails.
                    Apply(zip, release, token, progress);
                } finally { if (File.Exists(zip)) Paths.DeleteOwned(Root, zip); }
            }
                } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Returns the first launcher present in Cliente, in the listed order; if none is found it
        /// returns the Launcher path even though that file is absent.
        /// </summary>
        private string LaunchFile() {
            foreach (string candidate in new[] { PreferredLauncher, Launcher, "CaltaTia.exe", "Seltefen.exe" }) if (File.Exists(Paths.Within(Target, candidate))) return Paths.Within(Target, candidate);
            return Paths.Within(Target, Launcher);
        }
        /// <summary>
        /// Uses the desktop and the Start menu programs folder.
        /// </summary>
        internal string Shortcut() { return Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs)); }
        /// <summary>
        /// Creates a shortcut to the launcher in each folder that is not empty and keeps the first
        /// error. It fails only when no shortcut was created, and lets cancellation through.
        /// </summary>
        internal string Shortcut(params string[] folders) {
            Package.Essentials(Target);
            string launcher = LaunchFile();
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            try {
                int created = 0;
                Exception last = null;
                foreach (string folder in folders) {
                    if (string.IsNullOrEmpty(folder)) continue;
                    try {
                        Paths.NoLinks(folder);
                        Directory.CreateDirectory(folder);
                        // Roots inside a folder named Instancias get a name carrying the first
                        // eight characters of the root folder's name, so several instances can
                        // have their own shortcut; a shorter name throws here and the loop's catch
                        // records it.
                        string fileName = string.Equals(Path.GetFileName(Path.GetDirectoryName(Root)), "Instancias", StringComparison.OrdinalIgnoreCase) ? "Obravex - " + Path.GetFileName(Root).Substring(0, 8) + ".lnk" : "Obravex.lnk";
                        string shortcutPath = Paths.Within(folder, fileName);
                        Paths.NoLinks(shortcutPath);
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        try {
                            shortcut.TargetPath = launcher; shortcut.WorkingDirectory = Target; shortcut.Description = "Jogar Obravex"; shortcut.IconLocation = launcher + ",0"; shortcut.Save();
                        } finally { Marshal.FinalReleaseComObject(shortcut); }
                        // An older forced-update shortcut is removed only if it points into this
                        // Cliente at an updater with the exact name pattern and the --launch
                        // argument; any other file with that name is kept.
                        string forcedPath = Paths.Within(folder, "CaltaTia - Forçar atualização.lnk");
                        Paths.NoLinks(forcedPath);
                        if (File.Exists(forcedPath)) {
                            dynamic forced = shell.CreateShortcut(forcedPath);
                            bool forcesUpdate;
                            try {
                                string target = (string)forced.TargetPath;
                                forcesUpdate = string.Equals(Path.GetDirectoryName(target), Target, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(target), @"\ACaltatiaUpdater-[a-f0-9]{16}\.exe\z") && ((string)forced.Arguments) == "--launch";
                            } finally { Marshal.FinalReleaseComObject(forced); }
                            if (forcesUpdate) File.Delete(forcedPath);
                        }
                        created++;
                    } catch (Exception ex) { if (ex is OperationCanceledException) throw; if (last == null) last = ex; }
                }
                if (created == 0 && last != null) throw new InvalidDataException("Não foi possível criar o atalho na Área de Trabalho nem no Menu Iniciar. " + last.Message, last);
            } finally { Marshal.FinalReleaseComObject(shell); }
            return launcher;
        }
        /// <summary>
        /// Checks the client before starting it, with Cliente as working directory and no shell
        /// execution.
        /// </summary>
        internal void Launch() {
            Package.Essentials(Target);
            Process.Start(new ProcessStartInfo(LaunchFile()) { WorkingDirectory = Target, UseShellExecute = false });
        }
        /// <summary>
        /// Counts gathered by Apply: Checked, Missing and Changed come from the first CheckFiles
        /// pass and Pending from the update folder.
        /// </summary>
        internal sealed class RepairReport {
            internal int Checked, Missing, Changed, Pending;
            internal string Summary { get { return "Reparo concluído: " + Missing + " ausentes, " + Changed + " diferentes e " + Pending + " pendências corrigidas. " + Checked + " arquivos conferidos."; } }
        }
        /// <summary>
        /// One inventory record; Relative is relative to the stage and to Cliente.
        /// </summary>
        private sealed class ExpectedFile { internal string Relative, Hash; internal long Size; }
    }
}
