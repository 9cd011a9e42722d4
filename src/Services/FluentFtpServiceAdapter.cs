/*
 * Wraps FluentFTP behind IFtpService. Each public method runs on a worker thread through Task.Run.
 * There it builds a new client from the shared AppSettings, connects, does one job and disposes
 * the client. Bare remote names are resolved against the directory that holds RemoteDbPath. The
 * existence check tries SIZE and falls back to MDTM. The listing tries ForceList and falls back to
 * AllFiles. Each step is written to FtpDebugLog. The settings object is the only state the methods
 * share.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FluentFTP;
using ScumDBTool.Models;

namespace ScumDBTool.Services
{
    public sealed class FluentFtpServiceAdapter : IFtpService
    {
        /// <summary>
        /// Read again on every call through CreateClient, so changes made to this AppSettings
        /// instance after construction take effect on the next call.
        /// </summary>
        private readonly AppSettings _settings;

        public FluentFtpServiceAdapter(AppSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns an unconnected client; every caller must call Connect and dispose it.
        /// FtpParser.Auto lets FluentFTP detect the server's listing format.
        /// </summary>
        private FtpClient CreateClient()
        {
            var client = new FtpClient(_settings.FtpHost)
            {
                Port = _settings.FtpPort,
                Credentials = new NetworkCredential(_settings.FtpUser, _settings.FtpPassword),
                Config = { ListingParser = FtpParser.Auto }
            };
            return client;
        }

        public Task<bool> FileExistsAsync(string remoteName)
        {
            return Task.Run(() =>
            {
                using var client = CreateClient();
                client.Connect();

                // Example: RemoteDbPath "/x/y/SCUM.db" and remoteName "ServerSettings.ini" give
                // "/x/y/ServerSettings.ini".
                var remoteDir = GetRemoteDir(_settings.RemoteDbPath);
                // für remoteName (z.B. "ServerSettings.ini") → nach remoteDir auflösen
                var full = NormalizeFtpPath(remoteDir + "/" + remoteName);

                FtpDebugLog.Write("[Elevated] Exists check (size): " + full);
                // A positive SIZE gives true and a 550 reply gives false. Every other failure,
                // including a negative size, moves on to the MDTM check. The FtpException thrown
                // for a negative size is not an FtpCommandException, so it skips the 550 filter.
                try
                {
                    // GetFileSize nutzt SIZE
                    long sz = client.GetFileSize(full);
                    // A failed SIZE gives -1 instead of throwing; the MDTM check below decides then.
                    if (sz < 0) throw new FluentFTP.Exceptions.FtpException("SIZE failed");
                    FtpDebugLog.Write($"[Elevated] Exists YES: {full} (size={sz})");
                    return true;
                }
                catch (FluentFTP.Exceptions.FtpCommandException cex) when (cex.CompletionCode == "550")
                {
                    FtpDebugLog.Write("[Elevated] Exists NO (550): " + full);
                    return false;
                }
                catch (System.Exception ex)
                {
                    FtpDebugLog.Write($"[Elevated] Exists UNKNOWN: {full} -> {ex.GetType().Name}: {ex.Message}");
                    // Fallback: MDTM. Zeit nicht nötig, nur Existenz.
                    try
                    {
                        // A failed MDTM gives DateTime.MinValue instead of throwing.
                        if (client.GetModifiedTime(full) == System.DateTime.MinValue)
                            throw new FluentFTP.Exceptions.FtpException("MDTM failed");
                        FtpDebugLog.Write("[Elevated] Exists YES via MDTM: " + full);
                        return true;
                    }
                    catch (FluentFTP.Exceptions.FtpCommandException cex2) when (cex2.CompletionCode == "550")
                    {
                        FtpDebugLog.Write("[Elevated] Exists NO via MDTM (550): " + full);
                        return false;
                    }
                    catch (System.Exception ex2)
                    {
                        // Any MDTM failure other than 550 also returns false, so an undetermined
                        // file is reported as absent rather than raised to the caller.
                        FtpDebugLog.Write($"[Elevated] Exists FAILED via MDTM: {full} -> {ex2.GetType().Name}: {ex2.Message}");
                        return false;
                    }
                }
            });
        }

        public Task<List<FtpFileInfo>> ListFilesAsync(string remoteDirectory = "")
        {
            return Task.Run(() =>
            {
                using var client = CreateClient();
                client.Connect();

                // With an empty or whitespace argument, the directory of RemoteDbPath is listed;
                // otherwise the given directory is normalized first.
                var remoteDir = string.IsNullOrWhiteSpace(remoteDirectory)
                    ? GetRemoteDir(_settings.RemoteDbPath)
                    : NormalizeFtpPath(remoteDirectory);

                FtpDebugLog.Write("[Elevated] Listing dir: " + remoteDir);

                FtpListItem[] items;
                // Only an FtpCommandException triggers the AllFiles retry; connection or other
                // exceptions propagate. A failing retry rethrows its own exception.
                try
                {
                    items = client.GetListing(
                        remoteDir,
                        FtpListOption.ForceList
                    );
                }
                catch (FluentFTP.Exceptions.FtpCommandException cex)
                {
                    FtpDebugLog.Write("[Elevated] GetListing ForceList FAILED (" + cex.CompletionCode + "): " + cex.Message);
                    // Fallback: ohne ForceList
                    try
                    {
                        items = client.GetListing(remoteDir, FtpListOption.AllFiles);
                        FtpDebugLog.Write("[Elevated] Fallback GetListing(AllFiles) OK, count=" + items.Length);
                    }
                    catch (System.Exception ex2)
                    {
                        FtpDebugLog.Write("[Elevated] Fallback GetListing(AllFiles) FAILED: " + ex2.GetType().Name + ": " + ex2.Message);
                        throw;
                    }
                }

                var result = new List<FtpFileInfo>();
                foreach (var item in items)
                {
                    // Directories, links and any other non-file entries are left out of the
                    // result.
                    if (item.Type != FtpObjectType.File)
                        continue;

                    var modified = item.Modified;
                    // DateTime.MinValue marks a missing timestamp. If MDTM also fails, it stays
                    // MinValue and is passed on unconverted, while real times are converted to
                    // local time.
                    if (modified == System.DateTime.MinValue)
                    {
                        // Kein Zeitstempel im Listing → über MDTM nachfragen.
                        try
                        {
                            modified = client.GetModifiedTime(item.FullName);
                        }
                        catch
                        {
                            modified = System.DateTime.MinValue;
                        }
                    }

                    result.Add(new FtpFileInfo
                    {
                        Name = item.Name,
                        Size = item.Size,
                        LastModified = modified == System.DateTime.MinValue ? System.DateTime.MinValue : modified.ToLocalTime()
                    });
                }

                // The logged count covers every listing entry, including the non-files skipped
                // above, so it can exceed result.Count.
                FtpDebugLog.Write("[Elevated] Listing count: " + items.Length);
                foreach (var it in items)
                    FtpDebugLog.Write($"[Elevated] {it.Type} {it.Name} size={it.Size} modified={it.Modified:O} full={it.FullName}");

                return result;
            });
        }

        public Task DownloadFileAsync(string remoteName, string localPath)
        {
            return Task.Run(() =>
            {
                using var client = CreateClient();
                client.Connect();

                string remotePath;
                // Only an exact, case-insensitive match of "SCUM.db" uses RemoteDbPath as given,
                // without normalizing it. Any other name is joined to the DB directory and
                // normalized.
                if (string.Equals(remoteName, "SCUM.db", System.StringComparison.OrdinalIgnoreCase))
                {
                    // exakten Pfad direkt verwenden.
                    remotePath = _settings.RemoteDbPath;
                }
                else
                {
                    var remoteDir = GetRemoteDir(_settings.RemoteDbPath);
                    remotePath = NormalizeFtpPath(remoteDir + "/" + remoteName);
                }

                // An existing local file is overwritten. Any status other than Success becomes an
                // exception.
                var status = client.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None);
                if (status != FtpStatus.Success)
                    throw new System.Exception($"FTP Download fehlgeschlagen: {remoteName} ({status})");
            });
        }

        private static string GetRemoteDir(string remoteFilePath)
        {
            // Example: "Saved\\SCUM.db" normalizes to "/Saved/SCUM.db", so idx is 6 and the result
            // is "/Saved". "/SCUM.db" gives idx 0 and therefore "/".
            remoteFilePath = NormalizeFtpPath(remoteFilePath);
            var idx = remoteFilePath.LastIndexOf('/');
            return idx > 0 ? remoteFilePath.Substring(0, idx) : "/";
        }

        // Pfad „auflösen“: aufeinanderfolgende Slashes entfernen
        // und „.“ / „..“ auswerten.
        private static string NormalizeFtpPath(string p)
        {
            p = (p ?? "").Replace('\\', '/');
            if (!p.StartsWith("/")) p = "/" + p;

            var parts = p.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
            var stack = new System.Collections.Generic.Stack<string>();

            foreach (var part in parts)
            {
                if (part == ".") continue;
                if (part == "..")
                {
                    if (stack.Count > 0) stack.Pop();
                    continue;
                }
                stack.Push(part);
            }

            return "/" + string.Join("/", stack.Reverse());
        }
    }
}
