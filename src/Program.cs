/*
 * Installs a game client from a zip package. Release parses a small JSON manifest that pins a
 * release id, a SHA-256 hash, a size and one of four exact download URLs. Package verifies a
 * downloaded zip against that manifest, inspects every entry's name, type and size before anything
 * is written, then extracts and confirms that the essential client files exist. Paths supplies the
 * containment, name and reparse-point checks used at each step. The window collects a folder, runs
 * an installation asynchronously with cancellation, and shows progress through ProgressInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CaltaTia.Installer {
    /// <summary>
    /// Describes one published package; its fields are filled only by Parse, after every check has
    /// passed.
    /// </summary>
    sealed class Release {
        internal const string Origin = "https://cliente.example";
        internal const string LegacyOrigin = "https://antigo.example";
        /// <summary>
        /// 2 GiB, so Size must lie in 1..2147483648 inclusive.
        /// </summary>
        internal const long MaxZip = 2147483648L;
        internal string Id;
        internal string Hash;
        internal long Size;
        internal Uri Url;
        /// <summary>
        /// Requires 14 digits, a hyphen and 32 lowercase hex digits. A null id becomes empty and
        /// fails, and \z means a trailing newline also fails.
        /// </summary>
        internal static bool ValidId(string id) { return Regex.IsMatch(id ?? "", @"\A[0-9]{14}-[a-f0-9]{32}\z"); }
        internal static Release Parse(string json) {
            // The length cap matches MaxJsonLength and is checked before deserializing;
            // RecursionLimit 4 bounds nesting depth.
            if (json == null || json.Length > 16384) throw new InvalidDataException("O manifesto de instalação é inválido.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 4 };
            // A top-level array or scalar is not a Dictionary, so the cast yields null and the
            // next check rejects it.
            var map = serializer.DeserializeObject(json) as Dictionary<string, object>;
            var expected = new[] { "schemaVersion", "release", "size", "sha256", "url" };
            // Requires exactly these five keys and no others, with schemaVersion deserialized as
            // an int equal to 1.
            if (map == null || map.Count != expected.Length || expected.Any(k => !map.ContainsKey(k)) ||
                !(map["schemaVersion"] is int) || (int)map["schemaVersion"] != 1) throw new InvalidDataException("A versão do manifesto não é compatível com este instalador.");
            // Sizes come back as int or long depending on magnitude, so both are accepted and
            // widened to long below.
            if (!(map["size"] is int) && !(map["size"] is long)) throw new InvalidDataException("Tamanho do pacote inválido.");
            var rel = new Release {
                Id = map["release"] as string, Hash = map["sha256"] as string,
                Size = Convert.ToInt64(map["size"], CultureInfo.InvariantCulture)
            };
            // Two file names and two origins give four allowed URLs, all compared ordinally. Any
            // difference in case, query or fragment fails. A null Id still concatenates here and
            // is rejected below by ValidId.
            string path = "/downloads/releases/" + rel.Id + "/Obravex-Cliente.zip";
            string legacyPath = "/downloads/releases/" + rel.Id + "/Caltatia-Cliente.zip";
            string canonical = Origin + path, legacyCanonical = Origin + legacyPath;
            string legacyAlt = LegacyOrigin + path, legacyAltLegacyPath = LegacyOrigin + legacyPath;
            string actual = map["url"] as string;
            // Size must be positive and at most MaxZip, and the hash must be 64 lowercase hex
            // digits, matching what Package.Hash produces.
            if (!ValidId(rel.Id) || !Regex.IsMatch(rel.Hash ?? "", @"\A[a-f0-9]{64}\z") || rel.Size <= 0 || rel.Size > MaxZip ||
                (!string.Equals(actual, canonical, StringComparison.Ordinal) && !string.Equals(actual, legacyCanonical, StringComparison.Ordinal) &&
                 !string.Equals(actual, legacyAlt, StringComparison.Ordinal) && !string.Equals(actual, legacyAltLegacyPath, StringComparison.Ordinal))) {
                throw new InvalidDataException("A origem ou a identificação do pacote é inválida.");
            }
            // Uri is built only after the string equals one of the four allowed forms.
            rel.Url = new Uri(actual);
            return rel;
        }
    }
    /// <summary>
    /// Applying, when set, makes the window disable its cancel button.
    /// </summary>
    sealed class ProgressInfo {
        internal string Message; internal int Percent; internal bool Applying;
        internal ProgressInfo(string message, int percent, bool applying = false) { Message = message; Percent = percent; Applying = applying; }
    }
    static class Paths {
        /// <summary>
        /// Laid out for FindFirstFile's Unicode result; Cloud reads Reserved0 as the reparse tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FindData {
            internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, SizeHigh, SizeLow, Reserved0, Reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] internal string Alternate;
        }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstFile(string pattern, out FindData data);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FindClose(IntPtr handle);
        /// <summary>
        /// Resolves relative against root and requires the result to stay under root. The separator
        /// is appended so C:\Jogo2 cannot pass as inside C:\Jogo. With root C:\Jogo, "a/b" gives
        /// C:\Jogo\a\b, while "../x" resolves to C:\x and throws. Results longer than 245
        /// characters also throw.
        /// </summary>
        internal static string Within(string root, string relative) {
            string parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || full.Length > 245)
                throw new InvalidDataException("O pacote contém um caminho inválido ou longo demais.");
            return full;
        }
        /// <summary>
        /// Returns true only when the upper 16 bits of the reparse tag equal 0x9000. If
        /// FindFirstFile fails it returns false, so NoLinks then treats the path as a link.
        /// </summary>
        static bool Cloud(string path) {
            FindData find;
            IntPtr handle = FindFirstFile(path, out find);
            if (handle == new IntPtr(-1)) return false;
            try { return (find.Reserved0 & 0xFFFF0000u) == 0x90000000u; }
            finally { FindClose(handle); }
        }
        /// <summary>
        /// Walks from the path up through each ancestor, skipping the drive root. For C:\Jogo\data
        /// it checks data, then Jogo, then stops at C:\. Components that don't exist yet are
        /// skipped, so a path that will be created still passes. Any existing reparse point that
        /// Cloud does not accept throws.
        /// </summary>
        internal static void NoLinks(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if (!string.Equals(current, Path.GetPathRoot(current), StringComparison.OrdinalIgnoreCase)) {
                    try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0 && !Cloud(current)) throw new InvalidDataException("Uma pasta da instalação é um link. Escolha uma pasta local comum."); }
                    catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                }
                current = Path.GetDirectoryName(current);
            }
        }
        /// <summary>
        /// Each entry is checked with NoLinks before recursion, so the walk never descends through
        /// a junction or symlink.
        /// </summary>
        internal static void CheckTree(string directory) {
            NoLinks(directory);
            if (!Directory.Exists(directory)) return;
            foreach (string item in Directory.EnumerateFileSystemEntries(directory)) { NoLinks(item); if (Directory.Exists(item)) CheckTree(item); }
        }
        /// <summary>
        /// Requires path to be strictly below root; root itself fails because of the appended
        /// backslash. The whole tree is checked first so the recursive delete never passes through
        /// a link.
        /// </summary>
        internal static void DeleteOwned(string root, string path) {
            if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Limpeza fora da pasta do instalador recusada.");
            CheckTree(path);
            if (Directory.Exists(path)) Directory.Delete(path, true); else if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Returns the entry name with forward slashes, NFC form and no trailing slash;
        /// "bin\Obravex.exe" becomes "bin/Obravex.exe".
        /// </summary>
        internal static string Entry(string name) {
            if (string.IsNullOrEmpty(name) || name[0] == '/' || name[0] == '\\') throw new InvalidDataException("Caminho absoluto no ZIP.");
            // Windows normalizes trailing spaces/dots on disk. Reject those entries before normalization hides aliases.
            string value = name.Replace('\\', '/').Normalize(NormalizationForm.FormC);
            bool folder = value.EndsWith("/", StringComparison.Ordinal);
            if (folder) value = value.Substring(0, value.Length - 1);
            // Rejects empty segments such as in "a//b", ".", "..", colons (so "C:" drive prefixes
            // fail), other reserved characters, and device names even with an extension, such as
            // "nul.txt" or "COM¹".
            foreach (string part in value.Split('/')) {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) || part.Any(c => c < 32 || c == 127 || "<>:\"|?*".IndexOf(c) >= 0) ||
                    Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[1-9¹²³]|LPT[1-9¹²³])(\..*)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    throw new InvalidDataException("O ZIP contém um nome de arquivo não permitido.");
            }
            return value;
        }
    }
    static class Package {
        /// <summary>
        /// 8 GiB total expanded size and 1 GiB per file.
        /// </summary>
        internal const long MaxExpanded = 8589934592L, MaxFile = 1073741824L;
        /// <summary>
        /// Produces lowercase hex without dashes, the same form the manifest's sha256 must use.
        /// </summary>
        internal static string Hash(string path) { using (var stream=File.OpenRead(path)) using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// The size comparison short-circuits, so the file is hashed only when its length already
        /// matches.
        /// </summary>
        internal static void Verify(string zip, Release release) {
            if (new FileInfo(zip).Length != release.Size || !string.Equals(Hash(zip), release.Hash, StringComparison.Ordinal)) throw new InvalidDataException("O download está incompleto ou não corresponde à versão publicada. Tente novamente.");
        }
        /// <summary>
        /// Works only from central-directory metadata, reading no entry data, and returns the total
        /// declared uncompressed size. The archive must hold between 1 and 50000 entries.
        /// </summary>
        internal static long Inspect(ZipArchive zip, string destination) {
            if (zip.Entries.Count == 0 || zip.Entries.Count > 50000) throw new InvalidDataException("Quantidade de arquivos inválida no pacote.");
            // Names are compared case-insensitively after normalization, so "A.txt" and "a.txt",
            // or a folder "x/" and a file "x", count as duplicates.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (ZipArchiveEntry entry in zip.Entries) {
                string output = Paths.Entry(entry.FullName);
                Paths.Within(destination, output);
                if (!names.Add(output)) throw new InvalidDataException("O ZIP contém caminhos repetidos.");
                bool folder = entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
                // Extracts the Unix file-type bits from the high word. Zero means none were
                // recorded; otherwise only directory (0x4000) or regular file (0x8000) may appear,
                // matching the entry's trailing slash. A symlink (0xA000) is rejected.
                uint unix = ((uint)entry.ExternalAttributes >> 16) & 0xF000;
                // The low bits hold Windows attributes, so links packed on Windows are rejected
                // by their reparse-point attribute as well.
                if ((((FileAttributes)entry.ExternalAttributes & FileAttributes.ReparsePoint) != 0) || (unix != 0 && unix != (folder ? 0x4000u : 0x8000u))) throw new InvalidDataException("Links e tipos especiais não são permitidos no ZIP.");
                // Entries over 1 MiB whose size-to-compressed ratio exceeds 1000 are rejected; 2
                // MiB stored in 1 KiB gives 2048. Max avoids division by zero.
                if (entry.Length < 0 || entry.Length > MaxFile || (folder && entry.Length != 0) || (entry.Length > 1024L*1024 && entry.Length / Math.Max(1, entry.CompressedLength) > 1000)) throw new InvalidDataException("Um arquivo ultrapassa os limites de segurança do pacote.");
                // checked makes an overflowing sum throw rather than wrap around.
                total = checked(total+entry.Length);
                if (total > MaxExpanded) throw new InvalidDataException("O pacote descompactado é grande demais.");
                // The loop below rejects any entry whose parent path is one of these files.
                if (!folder) files.Add(output);
            }
            // Checks every ancestor of each name after all entries are collected, so order in the
            // archive doesn't matter. For "a/b/c" it tests "a/b", then "a", and throws if either
            // is a file entry.
            foreach (string name in names) {
                int slash=name.LastIndexOf('/');
                while (slash >= 0) { if (files.Contains(name.Substring(0,slash))) throw new InvalidDataException("Conflito entre arquivo e pasta no ZIP."); slash=name.LastIndexOf('/', slash-1); }
            }
            return total;
        }
        /// <summary>
        /// The whole archive is inspected before the destination is created or written to. Free
        /// space must cover the declared total plus 128 MiB.
        /// </summary>
        internal static void Extract(string archive, string destination, CancellationToken token, IProgress<ProgressInfo> progress) {
            Paths.NoLinks(destination);
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                long total = Inspect(zip, destination);
                if (new DriveInfo(Path.GetPathRoot(destination)).AvailableFreeSpace < total + 128L * 1024 * 1024) throw new IOException("Não há espaço livre suficiente para instalar o cliente.");
                Directory.CreateDirectory(destination); long written = 0; int lastPercent = -1; byte[] buffer = new byte[81920];
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    token.ThrowIfCancellationRequested();
                    // Name, containment and links are checked again right before each write
                    // instead of relying only on Inspect's earlier pass.
                    string output = Paths.Within(destination, Paths.Entry(entry.FullName));
                    Paths.NoLinks(output);
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal)) { Directory.CreateDirectory(output); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (Stream source=entry.Open())
                    using (FileStream target=new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        long entryWritten=0; int read;
                        // Counts the bytes actually decompressed against the declared length and
                        // the global cap, so an understated header stops at the first buffer that
                        // exceeds it.
                        while ((read=source.Read(buffer,0,buffer.Length))>0) {
                            token.ThrowIfCancellationRequested(); entryWritten+=read; written+=read;
                            if (entryWritten>entry.Length || written>MaxExpanded) throw new InvalidDataException("O ZIP excedeu o tamanho declarado.");
                            target.Write(buffer,0,read);
                        }
                        if (entryWritten!=entry.Length) throw new InvalidDataException("Arquivo incompleto no ZIP.");
                    }
                    // Files matching the updater name pattern are marked Hidden after being
                    // written.
                    if (Regex.IsMatch(Path.GetFileName(output), @"\ACaltatiaUpdater-[a-f0-9]{16}\.exe\z")) File.SetAttributes(output, File.GetAttributes(output) | FileAttributes.Hidden);
                    // Maps progress into 65..85; half of total written gives 65 + 10 = 75. A
                    // report is sent only when the value changes.
                    int percent = 65 + (int)(written * 20 / Math.Max(1, total));
                    if (progress != null && percent != lastPercent) { progress.Report(new ProgressInfo("Preparando os arquivos…", percent)); lastPercent=percent; }
                }
            }
            // Runs after the archive is closed, against what is now on disk.
            Essentials(destination);
        }
        /// <summary>
        /// Picks the first executable that exists among Obravex.exe and CaltaTia.exe, otherwise
        /// Seltefen.exe, which must then exist. Each required file must be non-empty, and each
        /// required folder must exist.
        /// </summary>
        internal static void Essentials(string root) {
            string client = File.Exists(Paths.Within(root,"Obravex.exe")) ? "Obravex.exe" : (File.Exists(Paths.Within(root,"CaltaTia.exe")) ? "CaltaTia.exe" : "Seltefen.exe");
            foreach (string file in new[] { client, "init.lua", "data/setup.otml", "modules/updater/updater.lua" }) {
                string path=Paths.Within(root,file); Paths.NoLinks(path); if (!File.Exists(path) || new FileInfo(path).Length==0) throw new InvalidDataException("O pacote não contém todos os arquivos necessários do cliente.");
            }
            foreach (string folder in new[] { "modules", "mods", "data/things" }) if (!Directory.Exists(Paths.Within(root,folder))) throw new InvalidDataException("O pacote completo do cliente está ausente.");
        }
    }
    static class Program {
        /// <summary>
        /// WinForms needs an STA thread; the installer window runs the message loop until it
        /// closes.
        /// </summary>
        [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new InstallerWindow()); }
    }
    sealed class InstallerWindow : Form {
        readonly TextBox folder = new TextBox { Bounds = new Rectangle(12, 32, 380, 23) };
        readonly Button browse = new Button { Text = "Procurar…", Bounds = new Rectangle(398, 31, 100, 25) };
        readonly ProgressBar bar = new ProgressBar { Bounds = new Rectangle(12, 68, 486, 20) };
        readonly Label status = new Label { Bounds = new Rectangle(12, 94, 486, 40) };
        readonly Button install = new Button { Text = "Instalar", Bounds = new Rectangle(186, 140, 100, 28) };
        readonly Button cancel = new Button { Text = "Cancelar", Bounds = new Rectangle(292, 140, 100, 28), Enabled = false };
        readonly Button play = new Button { Text = "Jogar", Bounds = new Rectangle(398, 140, 100, 28) };
        /// <summary>
        /// Field initializers run before the constructor body, so Root is already available for the
        /// folder box.
        /// </summary>
        Installation installation = Installation.LoadPreferred();
        CancellationTokenSource running;
        internal InstallerWindow() {
            Text = "Instalador do Obravex"; ClientSize = new Size(510, 180); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            folder.Text = installation.Root;
            Controls.AddRange(new Control[] { new Label { Text = "Pasta de instalação:", Bounds = new Rectangle(12, 12, 380, 18) }, folder, browse, bar, status, install, cancel, play });
            browse.Click += delegate { using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text }) if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath; };
            install.Click += delegate { Install(); };
            // running is non-null only while Install is in progress, which is also the only time
            // this button is enabled.
            cancel.Click += delegate { running.Cancel(); };
            play.Click += delegate { try { installation.Launch(); } catch (Exception ex) { Fail(ex); } };
        }
        /// <summary>
        /// As an async void method, it handles every exception itself. Progress is created on the
        /// UI thread, so its callbacks update the controls there. The finally block disposes the
        /// token source and restores the buttons whatever the outcome.
        /// </summary>
        async void Install() {
            install.Enabled = play.Enabled = false; cancel.Enabled = true; running = new CancellationTokenSource();
            var progress = new Progress<ProgressInfo>(info => { bar.Value = info.Percent; status.Text = info.Message; if (info.Applying) cancel.Enabled = false; });
            try {
                // Selects an installation from the typed folder. Remember and Shortcut run only
                // after Run completes without an exception.
                installation = Installation.Select(folder.Text);
                // A cancellation counts as a user cancel only when this token was cancelled; any
                // other OperationCanceledException goes to Fail.
                await installation.Run(running.Token, progress);
                installation.Remember(); installation.Shortcut();
                status.Text = installation.LastRepair.Summary;
            } catch (OperationCanceledException) when (running.IsCancellationRequested) { status.Text = "Instalação cancelada."; }
            catch (Exception ex) { Fail(ex); }
            finally { running.Dispose(); running = null; install.Enabled = play.Enabled = true; cancel.Enabled = false; }
        }
        /// <summary>
        /// Shows only the exception's message, using the window title as the caption.
        /// </summary>
        void Fail(Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
