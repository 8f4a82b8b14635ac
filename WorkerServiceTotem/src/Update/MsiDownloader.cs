using System.Diagnostics;
using System.Security.Cryptography;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Descarga el MSI de una orden probando cada host candidato por turno (el de la orden y luego los
/// de reserva), informando progreso y calculando el SHA-256 al vuelo. Lanza si todos fallan.
/// </summary>
public sealed class MsiDownloader : IDisposable
{
    private readonly HttpClient _http;

    public MsiDownloader(string apiKey)
    {
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.TryAddWithoutValidation(HttpRequestMessageExtensions.ApiKeyHeaderName, apiKey ?? "");
    }

    public sealed record DownloadResult(string UsedUrl, long TotalBytes, long DurationMs, string Sha256Hex);

    public sealed record DownloadProgress(double Percent, string? Note, long BytesRead, long TotalBytes, long BytesPerSec, int EtaSeconds, int Attempt);

    /// <summary>La URL de la orden y, después, el mismo path sobre cada base de reserva no vacía.</summary>
    public static IReadOnlyList<string> BuildCandidateUrls(string msiUrl, IReadOnlyList<string> fallbackBases)
    {
        var list = new List<string>();
        if (!string.IsNullOrWhiteSpace(msiUrl)) list.Add(msiUrl.Trim());
        if (!Uri.TryCreate(msiUrl, UriKind.Absolute, out var uri)) return list;
        foreach (var b in fallbackBases ?? [])
        {
            if (string.IsNullOrWhiteSpace(b)) continue;
            var url = b.Trim().TrimEnd('/') + uri.PathAndQuery;
            if (!list.Contains(url, StringComparer.OrdinalIgnoreCase)) list.Add(url);
        }
        return list;
    }

    public async Task<DownloadResult> DownloadWithFallbackAsync(IReadOnlyList<string> candidates, string destPath,
        Action<DownloadProgress> onProgress, CancellationToken ct, Action<string, string> onHostFailed)
    {
        var errores = new List<string>();
        for (int i = 0; i < candidates.Count; i++)
        {
            var url = candidates[i];
            if (i > 0) onProgress(new DownloadProgress(0, $"Probando host alternativo ({i + 1}/{candidates.Count})...", 0, 0, 0, -1, i + 1));
            try
            {
                return await DownloadAsync(url, destPath, i + 1, onProgress, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                try { File.Delete(destPath); } catch { }
                errores.Add($"{url}: {ex.Message}");
                onHostFailed(url, ex.Message);
            }
        }
        throw new InvalidOperationException("No se pudo descargar el MSI de ningún host: " + string.Join(" | ", errores));
    }

    private async Task<DownloadResult> DownloadAsync(string url, string destPath, int attempt, Action<DownloadProgress> onProgress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? 0;
        PathHelper.EnsureDirectoryForFile(destPath);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buf = new byte[81920];
            long read = 0, lastReport = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                sha.AppendData(buf, 0, n);
                read += n;
                // Un aviso cada ~256 KB y al terminar.
                if (read - lastReport >= 256 * 1024 || read == total)
                {
                    lastReport = read;
                    long bps = (long)(read / Math.Max(sw.Elapsed.TotalSeconds, 0.001));
                    int eta = total > 0 && bps > 0 ? (int)((total - read) / bps) : -1;
                    onProgress(new DownloadProgress(total > 0 ? read * 100.0 / total : 0, null, read, total, bps, eta, attempt));
                }
            }
            if (total > 0 && read != total) throw new IOException($"Descarga incompleta: {read} de {total} bytes.");
            total = read;
        }
        return new DownloadResult(url, total, sw.ElapsedMilliseconds, Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant());
    }

    public void Dispose() => _http.Dispose();
}
