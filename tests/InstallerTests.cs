/*
 * Tests for an installer flow: choosing a local folder, reading and validating a release manifest,
 * downloading the client archive, checking and extracting it, and starting the installed
 * executable. Each test works on its own GUID-named temporary folder, so tests share only the Id
 * and ClientUrl constants. HTTP is faked by the Served handler, which maps each request URI to a
 * canned response, and archives are built in memory from builder callbacks passed to Zip. The
 * launch test writes shell scripts and runs chmod, so it needs a Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CaltaTia.Installer;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// Used both as the manifest's default release value and inside ClientUrl, so the default
    /// manifest names a release and a URL that agree.
    /// </summary>
    const string Id = "20260801120000-0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The fake server in the install test answers with the archive only for this exact absolute
    /// URI.
    /// </summary>
    static readonly string ClientUrl = Release.Origin + "/downloads/releases/" + Id + "/Obravex-Cliente.zip";

    [Theory]
    [InlineData("", "Escolha uma pasta local para instalar.")]
    [InlineData(@"\\servidor\jogos", "Escolha uma pasta em uma unidade local. Pastas de rede não são permitidas.")]
    [InlineData(@"C:\", @"Escolha uma pasta dentro da unidade, como D:\Jogos\Obravex.")]
    public void ChoosingAFolderRefusesWhatIsNotALocalFolder(string folder, string message)
    {
        // Each case expects an InvalidDataException with exactly this message: an empty folder, a
        // UNC network share and a bare drive root.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Installation.Select(folder)).Message);
    }

    [Fact]
    public async Task InstallingDownloadsChecksAndExtractsTheClient()
    {
        byte[] zip = Zip(Client);
        // Size and hash come from the real archive bytes, so the later Verify call passes; the
        // hash carries its own quotes because Manifest inserts values as raw JSON.
        string manifest = Manifest(new Dictionary<string, string> { { "size", zip.Length.ToString() }, { "sha256", "\"" + Sha256(zip) + "\"" } });
        // The manifest is matched by path on any host, the archive only by the full ClientUrl, and
        // every other request gets 404.
        var client = new HttpClient(new Served(url => url.AbsolutePath == "/downloads/cliente-atual.json" ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest, Encoding.UTF8) } : url.AbsoluteUri == ClientUrl ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) } : new HttpResponseMessage(HttpStatusCode.NotFound)));
        string root = Folder(), archive = Path.Combine(root, "download.zip"), stage = Path.Combine(root, "stage-novo");
        // The order matters: Download fetches the release's Url, and Verify compares the saved
        // file against the release's size and hash.
        Release release = await Transfer.Manifest(client, CancellationToken.None);
        await Transfer.Download(client, release, archive, CancellationToken.None, null);
        Package.Verify(archive, release);
        Package.Extract(archive, stage, CancellationToken.None, null);
        Assert.Equal("print('cliente')", File.ReadAllText(Path.Combine(stage, "init.lua")));
        // An empty directory entry such as data/things/ is expected to survive extraction as a
        // folder.
        Assert.True(Directory.Exists(Path.Combine(stage, "data", "things")));
    }

    [Fact]
    public void LaunchingStartsTheLauncherBeforeTheClient()
    {
        string root = Folder(), cliente = Path.Combine(root, "Cliente");
        // The real fixture files are extracted first, then the executables are replaced by
        // marker-writing scripts.
        using (var zip = new ZipArchive(new MemoryStream(Zip(Client)))) zip.ExtractToDirectory(cliente);
        Script(cliente, "Obravex Launcher.exe");
        Script(cliente, "Obravex.exe");
        // Launch gets the install root, not the Cliente subfolder.
        new Installation(root).Launch();
        Assert.True(Ran(cliente, "Obravex Launcher.exe"));
        // A client that ships only its older executable passes the package check and is the one started.
        File.Delete(Path.Combine(cliente, "Obravex Launcher.exe"));
        File.Delete(Path.Combine(cliente, "Obravex.exe"));
        Script(cliente, "Seltefen.exe");
        new Installation(root).Launch();
        Assert.True(Ran(cliente, "Seltefen.exe"));
    }

    [Theory]
    [InlineData("outra", "1")]
    [InlineData("schemaVersion", "2")]
    [InlineData("schemaVersion", "\"1\"")]
    [InlineData("release", "\"20260801-0123\"")]
    [InlineData("sha256", "\"ABC\"")]
    [InlineData("size", "0")]
    [InlineData("size", "2147483649")]
    [InlineData("size", "\"10\"")]
    [InlineData("url", "\"https://outro.example/downloads/releases/" + Id + "/Obravex-Cliente.zip\"")]
    public void ManifestRefusesWrongKeysAndValues(string key, string value)
    {
        // Each case changes or adds one key of an otherwise valid manifest; for example size
        // 2147483649 exceeds int.MaxValue (2147483647) by 2.
        Assert.Throws<InvalidDataException>(() => Release.Parse(Manifest(new Dictionary<string, string> { { key, value } })));
    }

    [Fact]
    public void TransferRefusesOtherOriginsAnswersAndSizes()
    {
        var ok = new HttpResponseMessage(HttpStatusCode.OK);
        // A different host, plain http and a non-default port are each refused, even with a 200
        // answer.
        Assert.Throws<InvalidDataException>(() => Transfer.Response(ok, new Uri("https://outro.example/x.zip")));
        Assert.Throws<InvalidDataException>(() => Transfer.Response(ok, new Uri("http://cliente.example/x.zip")));
        Assert.Throws<InvalidDataException>(() => Transfer.Response(ok, new Uri("https://cliente.example:8443/x.zip")));
        // A 302 redirect is refused as invalid data, while the 404 below is expected as
        // HttpRequestException instead.
        Assert.Throws<InvalidDataException>(() => Transfer.Response(new HttpResponseMessage(HttpStatusCode.Found), new Uri(ClientUrl)));
        Assert.Throws<HttpRequestException>(() => Transfer.Response(new HttpResponseMessage(HttpStatusCode.NotFound), new Uri(ClientUrl)));
        // Every address the manifest accepts is one the download accepts.
        string legacy = "\"" + Release.LegacyOrigin + "/downloads/releases/" + Id + "/Caltatia-Cliente.zip\"";
        // No assertion follows: the test passes as long as this call throws nothing.
        Transfer.Response(ok, Release.Parse(Manifest(new Dictionary<string, string> { { "url", legacy } })).Url);

        var release = new Release { Id = Id, Size = 10, Hash = new string('a', 64), Url = new Uri(ClientUrl) };
        // ByteArrayContent reports a length of 11 against the published 10, so the mismatch is
        // found from the declared length.
        Assert.Equal("O tamanho do download não confere com a versão publicada.", Download(release, new ByteArrayContent(new byte[11])));
        // Without a declared length, 11 bytes can only be caught while reading; 9 bytes instead
        // end the stream early.
        Assert.Equal("O download ultrapassou o tamanho publicado.", Download(release, new Unsized(new byte[11])));
        Assert.Equal("O download foi interrompido. Tente novamente.", Download(release, new Unsized(new byte[9])));
    }

    [Fact]
    public void PackageRefusesUnsafeOrIncompleteArchives()
    {
        Inspect("O ZIP contém um nome de arquivo não permitido.", zip => Add(zip, "../fora.txt"));
        Inspect("Caminho absoluto no ZIP.", zip => Add(zip, "/etc/passwd"));
        // Entries that differ only in letter case are expected to count as the same path.
        Inspect("O ZIP contém caminhos repetidos.", zip => { Add(zip, "data/Mapa.txt"); Add(zip, "DATA/mapa.txt"); });
        Inspect("Links e tipos especiais não são permitidos no ZIP.", zip => zip.CreateEntry("atalho").ExternalAttributes = unchecked((int)0xA1FF0000));
        // A file named mods and a path that needs mods as a folder cannot both exist.
        Inspect("Conflito entre arquivo e pasta no ZIP.", zip => { Add(zip, "mods"); Add(zip, "mods/a/b.lua"); });
        // 2 MiB of zero characters compresses to a small entry, yet the unpacked size is expected
        // to trip the package limits.
        Inspect("Um arquivo ultrapassa os limites de segurança do pacote.", zip => Add(zip, "zeros.bin", new string('\0', 2 * 1024 * 1024)));
        Inspect("O pacote contém um caminho inválido ou longo demais.", zip => Add(zip, new string('a', 250)));

        string folder = Folder(), archive = Path.Combine(folder, "cliente.zip");
        // The archive holds the executable and a mods folder but lacks files the Client fixture
        // has, such as init.lua and data/setup.otml.
        File.WriteAllBytes(archive, Zip(zip => { Add(zip, "Obravex.exe", "MZ"); zip.CreateEntry("mods/"); }));
        Assert.Equal("O pacote não contém todos os arquivos necessários do cliente.", Assert.Throws<InvalidDataException>(() => Package.Extract(archive, Path.Combine(folder, "stage"), CancellationToken.None, null)).Message);
        // The size matches the real file, so only the all-'a' hash can make Verify throw.
        Assert.Throws<InvalidDataException>(() => Package.Verify(archive, new Release { Size = new FileInfo(archive).Length, Hash = new string('a', 64) }));
    }

    [Theory]
    [InlineData("data/aux.txt")]
    [InlineData("COM1.log")]
    [InlineData("LPT²")]
    [InlineData("mods/nome.")]
    [InlineData("nome /a")]
    public void EntryRefusesReservedAndTrailingNames(string name)
    {
        // Covers device names in a subfolder or with an extension, LPT followed by a superscript
        // digit, a trailing dot, and a trailing space before a separator.
        Assert.Equal("O ZIP contém um nome de arquivo não permitido.", Assert.Throws<InvalidDataException>(() => Paths.Entry(name)).Message);
    }

    static void Client(ZipArchive zip)
    {
        Add(zip, "Obravex.exe", "MZ");
        Add(zip, "init.lua", "print('cliente')");
        Add(zip, "data/setup.otml", "setup");
        Add(zip, "modules/updater/updater.lua", "-- updater");
        // Names ending in a slash create empty directory entries.
        zip.CreateEntry("mods/");
        zip.CreateEntry("data/things/");
    }

    static void Add(ZipArchive zip, string name, string text = "x")
    {
        using (var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open())) writer.Write(text);
    }

    static byte[] Zip(Action<ZipArchive> build)
    {
        var memory = new MemoryStream();
        // leaveOpen keeps the stream usable, and disposing the archive writes the central
        // directory, so ToArray must come after the using block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) build(zip);
        return memory.ToArray();
    }

    static void Inspect(string message, Action<ZipArchive> build)
    {
        // The bytes are reopened for reading and checked against a fresh empty folder.
        using (var zip = new ZipArchive(new MemoryStream(Zip(build))))
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Package.Inspect(zip, Folder())).Message);
    }

    static string Manifest(Dictionary<string, string> changes)
    {
        var fields = new Dictionary<string, string> { { "schemaVersion", "1" }, { "release", "\"" + Id + "\"" }, { "size", "10" }, { "sha256", "\"" + new string('a', 64) + "\"" }, { "url", "\"" + ClientUrl + "\"" } };
        // The indexer replaces a default or adds a new key; {"size","0"} yields "size":0 in the
        // output.
        foreach (var change in changes) fields[change.Key] = change.Value;
        return "{" + string.Join(",", fields.Select(field => "\"" + field.Key + "\":" + field.Value)) + "}";
    }

    static string Download(Release release, HttpContent content)
    {
        var client = new HttpClient(new Served(url => new HttpResponseMessage(HttpStatusCode.OK) { Content = content }));
        string destination = Path.Combine(Folder(), "download.zip");
        // GetResult rethrows the original exception rather than an AggregateException, so
        // Assert.Throws sees InvalidDataException directly.
        return Assert.Throws<InvalidDataException>(() => Transfer.Download(client, release, destination, CancellationToken.None, null).GetAwaiter().GetResult()).Message;
    }

    static string Sha256(byte[] data)
    {
        // Produces 64 lowercase hex characters with no dashes.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "obravex-testes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    static void Script(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        // $0 is the script's own path, so the marker lands beside it as the executable's name plus
        // .iniciado.
        File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.iniciado\"\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    }

    static bool Ran(string folder, string name)
    {
        string mark = Path.Combine(folder, name + ".iniciado");
        // Launch does not wait for the process, so this polls up to 100 times at 50 ms, about 5
        // seconds.
        for (int i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(50);
        return File.Exists(mark);
    }

    sealed class Served : HttpMessageHandler
    {
        readonly Func<Uri, HttpResponseMessage> answer;
        internal Served(Func<Uri, HttpResponseMessage> answer) { this.answer = answer; }
        /// <summary>
        /// Returns an already completed task built from the request URI alone, ignoring headers and
        /// body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { return Task.FromResult(answer(request.RequestUri)); }
    }

    // Content with no Content-Length header, so the size is enforced only while reading.
    sealed class Unsized : HttpContent
    {
        readonly byte[] data;
        internal Unsized(byte[] data) { this.data = data; }
        /// <summary>
        /// Writes all bytes, so an over- or under-sized body is seen only by the reader.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) { return stream.WriteAsync(data, 0, data.Length); }
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }
}
