/*
 * Downloads files and JSON text over HTTP, retrying when the server answers 429. CreateClient
 * builds two static HttpClient instances: one follows redirects itself and one does not.
 * DownloadComplexAsync uses the second and follows redirects by hand, while DownloadSimpleAsync
 * and DownloadJsonAsync use the first. All three ask ComputeRetryAfter how long to wait after a
 * 429, and each allows up to MaxAttempts429 requests. DownloadComplexAsync also hashes the body
 * with SHA-256 as it streams to disk, and deletes the file if the digest differs from the caller's
 * expected hash.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace GarriTix.Agent.Net.Services;

public class Downloader
{
    /// <summary>
    /// Upper bound on any wait ComputeRetryAfter returns, so a server asking for 120 seconds gets
    /// 30.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counts requests, not retries: counters start at 1 and a retry happens only while below 3.
    /// That allows at most two waits and three requests; a third 429 reaches
    /// EnsureSuccessStatusCode and throws.
    /// </summary>
    private const int MaxAttempts429 = 3;
    private const string UserAgent = "Wget/1.21.1";

    /// <summary>
    /// These static clients are shared by every Downloader instance, so their handlers and
    /// connection pools outlive any one object.
    /// </summary>
    private static readonly HttpClient _httpDefault = CreateClient(allowRedirect: true);
    private static readonly HttpClient _httpNoRedirect = CreateClient(allowRedirect: false);
    private readonly ILogger<Downloader> _log;

    private static HttpClient CreateClient(bool allowRedirect)
    {
        // Pooled connections are reopened after five minutes, so these long-lived clients resolve
        // host names again. The handler decompresses bodies, so callers read decoded content.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            AllowAutoRedirect = allowRedirect,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        var c = new HttpClient(handler);
        // Every request from both clients carries this User-Agent header.
        c.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return c;
    }

    public Downloader(ILogger<Downloader> log)
    {
        _log = log;
    }

    public async Task DownloadComplexAsync(string url, string outputPath, string expectedHashHex, CancellationToken ct)
    {
        HttpResponseMessage? resp = null;
        try
        {
            _log.LogInformation("[DownloadComplexAsync] Downloading {url}", url);
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("url is required", nameof(url));
            // The hash must be exactly 64 hex digits, the hex length of a SHA-256 digest; letter
            // case is free because the later comparison ignores case.
            if (string.IsNullOrWhiteSpace(expectedHashHex) || expectedHashHex.Length != 64 || !expectedHashHex.All(Uri.IsHexDigit))
                throw new ArgumentException("ExpectedHash must be a 64-char hex SHA-256.", nameof(expectedHashHex));

            var current = new Uri(url, UriKind.Absolute);

            int redirectsUsed = 0;
            const int MaxRedirects = 10;

            // Counts requests to the current URI for the 429 limit; it is reset to 1 on each
            // redirect, so every hop gets its own three tries.
            int attempts429 = 1;
            while (true)
            {
                // Disposes the previous iteration's 429 or 3xx response before the variable is
                // reused.
                resp?.Dispose();
                using var req = new HttpRequestMessage(HttpMethod.Get, current);
                _log.LogInformation(
                    "[DownloadComplexAsync] GET {url} (redirects={r}/{maxR}, 429={a}/{maxA})",
                    current, redirectsUsed, MaxRedirects, attempts429, MaxAttempts429);

                // ResponseHeadersRead returns once headers arrive, so the body is streamed
                // afterwards rather than buffered whole in memory.
                resp = await _httpNoRedirect.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

                if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempts429 < MaxAttempts429)
                {
                    var delay = ComputeRetryAfter(resp, MaxRetryDelay);
                    _log.LogWarning("[DownloadComplexAsync] 429 on {url} - retry in {delay}", current, delay);

                    attempts429++;
                    await Task.Delay(delay, ct);
                    continue;
                }

                // Every 3xx status, 304 included, is handled as a redirect and must carry a
                // Location header.
                if ((int)resp.StatusCode is >= 300 and < 400)
                {
                    // redirectsUsed counts hops already followed, so ten redirects are followed
                    // and an eleventh 3xx throws.
                    if (redirectsUsed >= MaxRedirects)
                        throw new HttpRequestException($"Too many redirects (> {MaxRedirects}) from {url}");

                    var loc = resp.Headers.Location ?? throw new HttpRequestException($"Redirect {(int)resp.StatusCode} without Location header from {current}");
                    current = loc.IsAbsoluteUri ? loc : new Uri(current, loc);

                    _log.LogInformation("[DownloadComplexAsync] Redirect ({code}) -> {loc}", (int)resp.StatusCode, current);

                    redirectsUsed++;
                    attempts429 = 1;
                    continue;
                }

                resp.EnsureSuccessStatusCode();
                break;
            }

            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            {
                // Creates the target folder first; FileMode.Create then truncates any existing
                // file at outputPath.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

                await using var dst = new FileStream(
                    outputPath, FileMode.Create, FileAccess.Write, FileShare.Read,
                    bufferSize: 1024 * 1024, options: FileOptions.SequentialScan | FileOptions.Asynchronous);

                using var sha = SHA256.Create();
                var buffer = new byte[80 * 1024];
                int read;

                // Each chunk is hashed before it is written, so the digest covers exactly the
                // saved bytes without reading the file back.
                while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                }

                // Finishing with an empty final block is what makes sha.Hash hold the digest.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // ToHexString yields uppercase hex, which is why the comparison below ignores
                // case.
                var actualHash = Convert.ToHexString(sha.Hash!);
                _log.LogInformation("[DownloadComplexAsync] ExpectedHash = {expected}", expectedHashHex);
                _log.LogInformation("[DownloadComplexAsync] Hash         = {actual}", actualHash);

                await dst.FlushAsync(ct);

                // On mismatch the stream is closed first so the file can be deleted, and delete
                // errors are swallowed so the mismatch exception is the one thrown.
                if (!actualHash.Equals(expectedHashHex, StringComparison.OrdinalIgnoreCase))
                {
                    await dst.DisposeAsync();
                    try { File.Delete(outputPath); } catch { }
                    throw new InvalidOperationException($"Hash mismatch (expected={expectedHashHex}, got={actualHash}).");
                }

                var len = new FileInfo(outputPath).Length;
                _log.LogInformation("[DownloadComplexAsync] Saved to {path} ({size} bytes)", outputPath, len);
                resp.Dispose(); // clean properly
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged and rethrown unchanged, keeping its type and stack trace.
            resp?.Dispose();
            _log.LogError(ex, "[DownloadComplexAsync] Error while downloading");
            throw;
        }
    }

    /// <summary>
    /// Redirects are followed by the client itself, and the body is written without any hash check;
    /// every failure, validation included, surfaces as InvalidOperationException wrapping the
    /// cause.
    /// </summary>
    public async Task DownloadSimpleAsync(string url, string outputPath, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("url is required", nameof(url));
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException("outputPath is required", nameof(outputPath));

            int attempt = 1;

            while (true)
            {
                _log.LogInformation("[DownloadSimpleAsync] GET {url} to {outputPath} (attempt {attempt}/{max})", url, outputPath, attempt, MaxAttempts429);
                // using var disposes the response at the end of each iteration, whichever branch
                // runs.
                using var resp = await _httpDefault.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

                if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt < MaxAttempts429)
                {
                    var delay = ComputeRetryAfter(resp, MaxRetryDelay);
                    _log.LogWarning("[DownloadSimpleAsync] 429 - retry in {delay}", delay);
                    resp.Dispose();
                    await Task.Delay(delay, ct);
                }
                else
                {
                    resp.EnsureSuccessStatusCode();

                    await using var src = await resp.Content.ReadAsStreamAsync(ct);
                    // File.Create overwrites an existing file; unlike DownloadComplexAsync, this
                    // method does not create missing folders first.
                    await using var dst = File.Create(outputPath);
                    await src.CopyToAsync(dst, ct);
                    return;
                }

                attempt++;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[DownloadSimpleAsync] Error while downloading : " + ex);
            throw new InvalidOperationException($"Download failed for {url}", ex);
        }
    }

    /// <summary>
    /// Uses the same 429 loop as DownloadSimpleAsync but returns the whole body as a string;
    /// StreamReader reads UTF-8 unless a byte order mark names another encoding.
    /// </summary>
    public async Task<string> DownloadJsonAsync(string url, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("url is required", nameof(url));

            int attempt = 1;

            while (true)
            {
                _log.LogInformation("[DownloadJsonAsync] GET {url} (attempt {attempt}/{max})", url, attempt, MaxAttempts429);
                using var resp = await _httpDefault.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

                if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt < MaxAttempts429)
                {
                    var delay = ComputeRetryAfter(resp, MaxRetryDelay);
                    _log.LogWarning("[DownloadJsonAsync] 429 - retry in {delay}", delay);
                    resp.Dispose();
                    await Task.Delay(delay, ct);
                }
                else
                {
                    resp.EnsureSuccessStatusCode();

                    await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var sr = new StreamReader(stream);
                    return await sr.ReadToEndAsync(ct);
                }

                attempt++;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[DownloadJsonAsync] Error while downloading : " + ex);
            throw new InvalidOperationException($"JSON download failed for {url}", ex);
        }
    }

    /// <summary>
    /// Retry-After may carry seconds (Delta) or a date; a date becomes the time left until it, and
    /// with no header the wait is 2 seconds. A date already past gives a negative span, which is
    /// reset to 2 seconds, and the result is capped at max, so a Delta of 45 seconds with max 30
    /// yields 30.
    /// </summary>
    private static TimeSpan ComputeRetryAfter(HttpResponseMessage resp, TimeSpan max)
    {
        RetryConditionHeaderValue? ra = resp.Headers.RetryAfter;
        TimeSpan delta =
            ra?.Delta
            ?? (ra?.Date is { } when ? when - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(2));

        if (delta < TimeSpan.Zero) delta = TimeSpan.FromSeconds(2);
        return delta > max ? max : delta;
    }
}
