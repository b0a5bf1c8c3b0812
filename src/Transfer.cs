/*
 * Fetches a release manifest and then the release file over HTTP, checking each response's origin
 * and status before any body is read. Manifest reads a fixed HTTPS URL into memory with a size
 * cap, decodes it as strict UTF-8 and hands the text to Release.Parse. Download streams
 * release.Url into a new file, holds the byte count to release.Size and reports progress. Both
 * loops read through Read, so cancellation can interrupt a blocked read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CaltaTia.Installer
{
    internal static class Transfer
    {
        private const int BufferSize = 80 * 1024;

        /// <summary>
        /// Disposing the stream when the token fires makes a pending read end even if the stream
        /// ignores the token.
        /// </summary>
        private static async Task<int> Read(Stream stream, byte[] buffer, CancellationToken token)
        {
            using (token.Register(delegate { try { stream.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { } }))
            {
                // If the token is cancelled, any failure, including one caused by the disposal,
                // surfaces as cancellation. Otherwise the original exception is rethrown.
                try { token.ThrowIfCancellationRequested(); return await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false); }
                catch (Exception) { token.ThrowIfCancellationRequested(); throw; }
            }
        }

        internal static void Response(HttpResponseMessage response, Uri requested)
        {
            // Rejects any URL that is not HTTPS on port 443 at one of two fixed hosts, or that
            // carries user info.
            if (requested.Scheme != Uri.UriSchemeHttps || (requested.Host != "cliente.example" && requested.Host != "antigo.example") || requested.Port != 443 || !string.IsNullOrEmpty(requested.UserInfo))
            {
                throw new InvalidDataException("Origem do download recusada.");
            }
            // A 3xx response gets its own error, so redirects are never followed here.
            if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
            {
                throw new InvalidDataException("O servidor redirecionou o download. Nenhum arquivo foi instalado.");
            }
            // Any status other than 200 fails, including other 2xx codes.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException("O download está indisponível no momento. Tente novamente mais tarde.");
            }
        }

        internal static async Task<Release> Manifest(HttpClient client, CancellationToken token)
        {
            Uri url = new Uri("https://cliente.example/downloads/cliente-atual.json");
            // Reading headers only lets the status be checked before the body is fetched.
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                Response(response, url);
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = await Read(source, buffer, token).ConfigureAwait(false)) > 0)
                    {
                        // The check runs before writing, so 16384 bytes are accepted and 16385 are
                        // rejected.
                        if (memory.Length + count > 16384) { throw new InvalidDataException("O manifesto é grande demais."); }
                        memory.Write(buffer, 0, count);
                    }
                    // This decoder throws on invalid UTF-8 instead of substituting characters.
                    return Release.Parse(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                }
            }
        }

        internal static async Task Download(HttpClient client, Release release, string destination, CancellationToken token, IProgress<ProgressInfo> progress)
        {
            using (HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                Response(response, release.Url);
                // A declared length that differs from the published size fails early. Without the
                // header, the loop's counting decides.
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size)
                {
                    throw new InvalidDataException("O tamanho do download não confere com a versão publicada.");
                }
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[BufferSize];
                    long total = 0;
                    int count;
                    int reported = -1;
                    while ((count = await Read(source, buffer, token).ConfigureAwait(false)) > 0)
                    {
                        total += count;
                        // The check runs before writing, so excess bytes never reach the file.
                        if (total > release.Size)
                        {
                            throw new InvalidDataException("O download ultrapassou o tamanho publicado.");
                        }
                        await target.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                        // Maps progress to 0–60. For example, 5 MB of 10 MB gives 30. A report is
                        // sent only when this integer changes.
                        int percent = (int)((total * 60L) / release.Size);
                        if (progress != null && percent != reported)
                        {
                            progress.Report(new ProgressInfo(String.Format(CultureInfo.GetCultureInfo("pt-BR"), "Baixando o cliente… {0:N1} de {1:N1} MB", total / 1048576.0, release.Size / 1048576.0), percent, false));
                            reported = percent;
                        }
                    }
                    // A body that ends short of the published size is treated as an interrupted
                    // download.
                    if (total != release.Size)
                    {
                        throw new InvalidDataException("O download foi interrompido. Tente novamente.");
                    }
                }
            }
        }
    }
}
