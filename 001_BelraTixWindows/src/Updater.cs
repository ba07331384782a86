using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelraTix.Windows;

/// <summary>Asks the server for the latest Windows build and, when it is newer than the one
/// running right now, downloads it beside the application data, verifies its size and
/// SHA-256 checksum against what the server announced, and only then returns its path.
/// Links are followed only while they stay on the same HTTPS server, and a build that
/// cannot read its own build number never offers an update.</summary>
internal sealed class Updater
{
    private Uri _server;
    private readonly HttpClient _http;

    // Upper bound on the size of a build the server may announce.
    private const long MaxSize = 1024L * 1024 * 1024;

    public Updater(Uri server)
    {
        _server = server;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    }

    /// <summary>Where the build waits: in a directory of its own next to the rest of the
    /// application data.</summary>
    private static string Folder => Path.Combine(Installer.DataDirectory, "updates");

    /// <summary>Only ever follows a link back to the very server this was told about.
    /// A reply is data, and a build is code run from the Start menu - without this, a
    /// compromised or simply misconfigured server could hand this computer a file from
    /// anywhere on the internet with any checksum at all.</summary>
    private bool SameServer(Uri url) => url.IsAbsoluteUri &&
        url.Scheme == Uri.UriSchemeHttps &&
        string.Equals(url.Host, _server.Host, StringComparison.OrdinalIgnoreCase) &&
        url.Port == _server.Port;

    /// <summary>The build number stamped into this assembly as the "BelraTixBuild"
    /// metadata. A build without such a stamp (for example one run from source) reports 0,
    /// which means it cannot be compared and no update is offered.</summary>
    public static long CurrentBuild
    {
        get
        {
            AssemblyMetadataAttribute? stamp = typeof(Updater).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BelraTixBuild");
            return stamp is not null && long.TryParse(stamp.Value, out long build) ? build : 0;
        }
    }

    /// <summary>Returns the path of a verified hosted build that is newer than the
    /// one running, or null for "nothing to do" - same conclusion, for any reason at all -
    /// including a download that fails its checksum, is the wrong size, or is not the
    /// build the server said it would be.</summary>
    public async Task<string?> DownloadNewer()
    {
        // An unstamped build reports 0 and cannot be compared, so it never asks the server
        // anything, not even for the listing.
        if (CurrentBuild == 0) return null;
        try
        {
            Directory.CreateDirectory(Folder);
            // Whatever a previous check left behind is cleared out before anything
            // new is fetched, and is never installed in its place.
            foreach (string old in Directory.EnumerateFiles(Folder))
            {
                // A file that cannot be removed, for example one still open, is left where it is
                // and the check carries on.
                try { File.Delete(old); }
                catch {}
            }

            // A server not reached over HTTPS is never contacted at all.
            if (_server.Scheme != Uri.UriSchemeHttps) return null;
            string json = await _http.GetStringAsync(new Uri(_server, "/v1/updates/windows"));
            Latest? latest = JsonSerializer.Deserialize<Latest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The announcement must name a strictly newer build, a size from 1 byte up to 1 GiB, a
            // 64-character checksum (32 SHA-256 bytes as hex) and a link, or the check ends here.
            if (latest is null || latest.Build <= CurrentBuild || latest.Size <= 0 || latest.Size > MaxSize ||
                latest.Sha256 is not { Length: 64 } || string.IsNullOrEmpty(latest.Url)) return null;

            // A relative link resolves against the server; an absolute one must still name the
            // same HTTPS host and port.
            if (!Uri.TryCreate(_server, latest.Url, out Uri? url) || !SameServer(url)) return null;

            string path = Path.Combine(Folder, $"BelraTix-{latest.Build}.exe");
            bool tooLarge = false;
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode) return null;
                // After any redirects the request message holds the final address, so a download
                // that ended up elsewhere is refused.
                Uri? end = response.RequestMessage?.RequestUri;
                if (end is null || !SameServer(end)) return null;

                await using Stream download = await response.Content.ReadAsStreamAsync();
                await using FileStream file = File.Create(path);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await download.ReadAsync(buffer)) > 0)
                {
                    total += read;
                    // Reading stops as soon as more bytes arrive than announced, so no more than
                    // Size bytes are ever written.
                    if (total > latest.Size) { tooLarge = true; break; }
                    await file.WriteAsync(buffer.AsMemory(0, read));
                }
            }
            // Deleted only here, once the using block has closed the file.
            if (tooLarge) { File.Delete(path); return null; }

            await using (FileStream check = File.OpenRead(path))
            {
                string actual = Convert.ToHexString(await SHA256.HashDataAsync(check)).ToLowerInvariant();
                // Length catches a download shorter than announced; both digests are lowercased,
                // so the server may send either case.
                if (check.Length != latest.Size || actual != latest.Sha256.ToLowerInvariant())
                {
                    // The handle is closed first, because Windows will not delete a file that is
                    // still open.
                    check.Close();
                    File.Delete(path);
                    return null;
                }
            }
            return path;
        }
        catch
        {
            // Network, JSON, disk and hashing failures all end as null, the same answer as no
            // update.
            return null;
        }
    }

    private sealed record Latest(long Build, long Size, string Sha256, string Url);
}
