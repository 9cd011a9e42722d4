/*
 * Fetches the game database, ServerSettings.ini, the optional admin INI files and, over FTP only,
 * the server logs into the local cache. Each file is downloaded to a ".tmp" sibling first. The
 * cached files are replaced only after all downloads have finished and the connection is closed,
 * so a failed download leaves the previous cache in place. Progress is reported on a 0–1 scale:
 * the database up to 0.86, the INI up to 0.92, the admin files up to 0.95 and the logs the rest.
 * For SFTP, SSH failures are turned into UserMessageException texts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using Microsoft.Data.Sqlite;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Sockets;
using ScumDBTool.Models;

namespace ScumDBTool.Services
{
    public class FtpDbDownloadService
    {
        /// <summary>
        /// The token goes to Task.Run as well, so a token cancelled before the work starts gives a
        /// cancelled task. The returned tuple holds the final local database and INI paths.
        /// </summary>
        public Task<(string localDbPath, string localIniPath)> DownloadLatestAsync(
            AppSettings settings,
            IProgress<double>? progress = null,
            IProgress<string>? status = null,
            CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                if (settings == null) throw new ArgumentNullException(nameof(settings));

                var host = settings.FtpHost;
                var user = settings.FtpUser;
                var pass = settings.FtpPassword ?? "";
                var remoteDb = settings.RemoteDbPath;
                var remoteIni = settings.RemoteServerSettingsPath;

                // Host, user and both remote paths must be non-blank and the port must be
                // positive. A null password is accepted and becomes an empty string.
                if (string.IsNullOrWhiteSpace(host)) throw new Exception("Host fehlt.");
                if (string.IsNullOrWhiteSpace(user)) throw new Exception("User fehlt.");
                if (string.IsNullOrWhiteSpace(remoteDb)) throw new Exception("RemoteDbPath fehlt in Settings.");
                if (string.IsNullOrWhiteSpace(remoteIni)) throw new Exception("Remote ServerSettings.ini Path fehlt.");
                if (settings.FtpPort <= 0) throw new Exception("Port ist ungültig.");

                // normalisieren, damit FluentFTP konsistente Werte bekommt
                settings.FtpHost = host;
                settings.FtpUser = user;
                settings.FtpPassword = pass;
                settings.RemoteDbPath = remoteDb;
                settings.RemoteServerSettingsPath = remoteIni;

                // Any protocol value other than Sftp takes the FTP path.
                if (settings.Protocol == TransferProtocol.Sftp)
                    return DownloadLatestViaSftp(settings, progress, status, ct);
                else
                    return DownloadLatestViaFtp(settings, progress, status, ct);
            }, ct);
        }

        private (string localDbPath, string localIniPath) DownloadLatestViaFtp(AppSettings settings, IProgress<double>? progress, IProgress<string>? status, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(AppPaths.CacheDir);

            var localDb = AppPaths.LocalDbPath;
            var localIni = AppPaths.LocalServerSettingsPath;

            var tmpDb = localDb + ".tmp";
            var tmpIni = localIni + ".tmp";
            var tmpAdmin = AppPaths.LocalServerSettingsAdminUsersPath + ".tmp";
            var tmpAdmin2 = AppPaths.LocalAdminUsersPath + ".tmp";

            // Leftover temp files from an earlier run are deleted because the FTP downloads use
            // FtpLocalExists.Resume, which would otherwise continue from a stale partial file.
            if (File.Exists(tmpDb)) File.Delete(tmpDb);
            if (File.Exists(tmpIni)) File.Delete(tmpIni);
            if (File.Exists(tmpAdmin)) File.Delete(tmpAdmin);
            if (File.Exists(tmpAdmin2)) File.Delete(tmpAdmin2);

            using var client = new FtpClient(settings.FtpHost)
            {
                Port = settings.FtpPort,
                Credentials = new NetworkCredential(settings.FtpUser, settings.FtpPassword)
            };

            status?.Report("Verbinde zum FTP…");
            client.Connect();

            // The log is cleared only after a successful connect, so a failed connect leaves the
            // previous run's log in place.
            FtpDebugLog.Clear();
            FtpDebugLog.Write($"Connected to {settings.FtpHost}:{settings.FtpPort} as {settings.FtpUser}");
            FtpDebugLog.Write($"RemoteDbPath: {settings.RemoteDbPath}");
            FtpDebugLog.Write($"RemoteServerSettingsPath: {settings.RemoteServerSettingsPath}");

            // Debug listings (so we can see case/extra dirs on server)
            var iniDir = GetRemoteDir(settings.RemoteServerSettingsPath);
            var dbDir = GetRemoteDir(settings.RemoteDbPath);
            FtpDebugLog.Write($"INI dir: {iniDir}");
            FtpDebugLog.Write($"DB dir:  {dbDir}");

            // These listings only feed the debug log; TryLogListing catches their failures.
            TryLogListing(client, iniDir, "INI-DIR");
            TryLogListing(client, dbDir, "DB-DIR");

            status?.Report("Lade SCUM.db…");
            // FluentFTP reports percent (0–100), which is scaled into 0–0.86. For example, 50 %
            // becomes 0.43. Negative values mean unknown progress and are not reported.
            var st = client.DownloadFile(tmpDb, settings.RemoteDbPath, FtpLocalExists.Resume, FtpVerify.None, p =>
            {
                if (p.Progress >= 0)
                    progress?.Report((p.Progress / 100.0) * 0.86);
            });
            // Throwing here or for the INI happens before any replacement, so the cached copies
            // remain untouched.
            if (st != FtpStatus.Success)
                throw new Exception($"FTP Download SCUM.db fehlgeschlagen: {st}");

            status?.Report("Lade ServerSettings.ini…");
            var st2 = client.DownloadFile(tmpIni, settings.RemoteServerSettingsPath, FtpLocalExists.Resume, FtpVerify.None, p =>
            {
                if (p.Progress >= 0)
                    progress?.Report(0.86 + (p.Progress / 100.0) * 0.06);
            });
            if (st2 != FtpStatus.Success)
                throw new Exception($"FTP Download ServerSettings.ini fehlgeschlagen: {st2}");

            status?.Report("Lade Admin-INI Dateien…");
            DownloadAdminIniFiles(client, settings.RemoteServerSettingsPath, tmpAdmin, tmpAdmin2, progress);

            status?.Report("Synchronisiere Logs…");
            // A failing logs listing is ignored, but a failure while comparing or downloading a
            // single log file propagates and aborts the whole run before the cached files are
            // replaced.
            SyncLogsIfNeeded(client, settings.RemoteServerSettingsPath, settings, ct, progress);

            client.Disconnect();

            status?.Report("Finalisiere Dateien…");
            // Pooled SQLite connections can keep the cached database open, so the pools are
            // cleared before it is deleted and moved.
            SqliteConnection.ClearAllPools();
            // The database and INI must be replaced, otherwise an exception is raised. The admin
            // files are replaced only when their temp file was downloaded, so a missing remote
            // admin file keeps the cached copy.
            ReplaceWithRetry(tmpDb, localDb, ct);
            ReplaceWithRetry(tmpIni, localIni, ct);
            ReplaceOptionalWithRetry(tmpAdmin, AppPaths.LocalServerSettingsAdminUsersPath, ct);
            ReplaceOptionalWithRetry(tmpAdmin2, AppPaths.LocalAdminUsersPath, ct);

            // Nach dem Laden direkt Info-Datei pflegen
            DbInfoService.SaveNow();

            progress?.Report(1.0);
            return (localDb, localIni);
        }

        // ----------------------------
        // SFTP
        // ----------------------------
        private (string localDbPath, string localIniPath) DownloadLatestViaSftp(AppSettings settings, IProgress<double>? progress, IProgress<string>? status, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(AppPaths.CacheDir);

            var localDb = AppPaths.LocalDbPath;
            var localIni = AppPaths.LocalServerSettingsPath;

            var tmpDb = localDb + ".tmp";
            var tmpIni = localIni + ".tmp";
            var tmpAdmin = AppPaths.LocalServerSettingsAdminUsersPath + ".tmp";
            var tmpAdmin2 = AppPaths.LocalAdminUsersPath + ".tmp";

            if (File.Exists(tmpDb)) File.Delete(tmpDb);
            if (File.Exists(tmpIni)) File.Delete(tmpIni);
            if (File.Exists(tmpAdmin)) File.Delete(tmpAdmin);
            if (File.Exists(tmpAdmin2)) File.Delete(tmpAdmin2);

            status?.Report("Verbinde zu SFTP…");

            var host = settings.FtpHost;
            var port = settings.FtpPort;
            var user = settings.FtpUser;
            var pass = settings.FtpPassword ?? "";

            try
            {
                // Only password authentication is offered, and the 10-second timeout bounds
                // connection attempts.
                var connInfo = new ConnectionInfo(
                    host,
                    port,
                    user,
                    new PasswordAuthenticationMethod(user, pass)
                )
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                using var sftp = new Renci.SshNet.SftpClient(connInfo)
                {
                    KeepAliveInterval = TimeSpan.FromSeconds(10)
                };
                // Host key: remembered on first connect; a different key later makes Connect throw
                // SshConnectionException, before the password is sent.
                sftp.HostKeyReceived += (_, e) => e.CanTrust = IsKnownOrNewHostKey($"{host}:{port}", e.HostKeyName + " " + e.FingerPrintSHA256);

                ct.ThrowIfCancellationRequested();
                sftp.Connect();

                ct.ThrowIfCancellationRequested();
                status?.Report("Lade SCUM.db (SFTP)…");
                // FileMode.Create truncates the temp file, and the file is streamed in one call,
                // so progress jumps straight to 0.86 instead of rising per byte. Errors such as a
                // missing remote file are not among the exception types caught below and propagate
                // unchanged.
                using (var fs = File.Open(tmpDb, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    sftp.DownloadFile(NormalizeSftpPath(settings.RemoteDbPath), fs);
                }
                progress?.Report(0.86);

                status?.Report("Lade ServerSettings.ini (SFTP)…");
                using (var fs2 = File.Open(tmpIni, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    sftp.DownloadFile(NormalizeSftpPath(settings.RemoteServerSettingsPath), fs2);
                }
                progress?.Report(0.92);

                status?.Report("Lade Admin-INI Dateien (SFTP)…");
                // optional files
                TrySftpDownload(sftp, NormalizeSftpPath(GetRemoteDir(settings.RemoteServerSettingsPath) + "/ServerSettingsAdminUsers.ini"), tmpAdmin);
                progress?.Report(0.935);
                TrySftpDownload(sftp, NormalizeSftpPath(GetRemoteDir(settings.RemoteServerSettingsPath) + "/AdminUsers.ini"), tmpAdmin2);
                progress?.Report(0.95);

                // Log-Sync wird bei SFTP übersprungen
                status?.Report("Synchronisiere Logs… (SFTP: übersprungen)");
                progress?.Report(1.0);

                sftp.Disconnect();

                status?.Report("Finalisiere Dateien…");
                SqliteConnection.ClearAllPools();
                ReplaceWithRetry(tmpDb, localDb, ct);
                ReplaceWithRetry(tmpIni, localIni, ct);
                ReplaceOptionalWithRetry(tmpAdmin, AppPaths.LocalServerSettingsAdminUsersPath, ct);
                ReplaceOptionalWithRetry(tmpAdmin2, AppPaths.LocalAdminUsersPath, ct);

                // SFTP-Sync: ebenfalls Info-Datei aktualisieren
                DbInfoService.SaveNow();

                return (localDb, localIni);
            }
            catch (Renci.SshNet.Common.SshAuthenticationException ex)
            {
                // Häufigster Fall: Server verlangt publickey, Passwort ist aktiv deaktiviert,
                // oder keyboard-interactive ist nötig, oder Auth-Methode passt nicht
                var msg = ex.Message ?? "";
                if (msg.Contains("publickey", System.StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("no suitable authentication method", System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new UserMessageException(
                        "SFTP Login fehlgeschlagen: Der Server akzeptiert vermutlich KEIN Passwort, " +
                        "sondern verlangt SSH-Key (publickey).\n\n" +
                        "Lösung:\n" +
                        "• Auf dem Server Passwort-Login aktivieren (PasswordAuthentication yes)\n" +
                        "ODER\n" +
                        "• SSH-Key-Login im Tool unterstützen (private key).",
                        ex);
                }

                if (msg.Contains("keyboard-interactive", System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new UserMessageException(
                        "SFTP Login fehlgeschlagen: Der Server verlangt 'keyboard-interactive' Auth.\n\n" +
                        "Das Tool nutzt aktuell Passwort/Key. Bitte auf Server 'PasswordAuthentication' aktivieren\n" +
                        "oder Key-Auth verwenden, falls möglich.",
                        ex);
                }

                throw new UserMessageException("SFTP Login fehlgeschlagen (User/Passwort falsch).", ex);
            }
            catch (Renci.SshNet.Common.SshConnectionException ex)
            {
                throw new UserMessageException(
                    $"SFTP Verbindung fehlgeschlagen.\n\nDetails: {ex.Message}\n\n" +
                    $"Prüfe:\n• Host korrekt?\n• Port {port} korrekt?\n• SFTP aktiviert?\n• Firewall/Provider blockt?",
                    ex);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                throw new UserMessageException(
                    $"SFTP Verbindung fehlgeschlagen (Socket).\n\nDetails: {ex.Message}\n\n" +
                    $"Prüfe:\n• Host korrekt?\n• Port {port} offen?\n• SFTP wirklich aktiv?\n• Firewall/Provider blockt?",
                    ex);
            }
        }

        /// <summary>
        /// Trust on first use: an unknown host:port gets its key written to KnownHostsFile; a known
        /// one must present the same key.
        /// </summary>
        private static bool IsKnownOrNewHostKey(string hostPort, string key)
        {
            // Each line of the file is "host:port keyname fingerprint". The first line whose
            // prefix matches case-insensitively is used, and the rest of that line must equal the
            // presented key exactly.
            var file = AppPaths.KnownHostsFile;
            var known = File.Exists(file)
                ? File.ReadLines(file).FirstOrDefault(l => l.StartsWith(hostPort + " ", StringComparison.OrdinalIgnoreCase))
                : null;
            // Example: hostPort "h:22" and line "h:22 ssh-ed25519 abc" give Substring(5) =
            // "ssh-ed25519 abc", which is then compared with key.
            if (known != null) return known.Substring(hostPort.Length + 1) == key;

            Directory.CreateDirectory(AppPaths.AppRoot);
            // Only unknown host:port pairs are appended, so a changed key is never overwritten
            // here and keeps failing until its line is removed from the file.
            File.AppendAllLines(file, new[] { hostPort + " " + key });
            return true;
        }

        private static void TrySftpDownload(Renci.SshNet.SftpClient c, string remotePath, string localTmp)
        {
            try
            {
                // Any failure, a missing remote file included, is swallowed and the partial temp
                // file is deleted, so ReplaceOptionalWithRetry later skips it.
                using var fs = File.Open(localTmp, FileMode.Create, FileAccess.Write, FileShare.None);
                c.DownloadFile(remotePath, fs);
            }
            catch
            {
                // optional
                try { if (File.Exists(localTmp)) File.Delete(localTmp); } catch { }
            }
        }

        /// <summary>
        /// Only unifies slashes and adds a leading "/": "a\\b" becomes "/a/b". Unlike
        /// NormalizeFtpPath, it does not resolve "." or "..".
        /// </summary>
        private static string NormalizeSftpPath(string p)
        {
            p = (p ?? "").Replace('\\', '/');
            if (!p.StartsWith("/")) p = "/" + p;
            return p;
        }

        /// <summary>
        /// Mirrors the remote Logs directory into CacheDir/Logs. It downloads only files whose size
        /// differs or whose remote time is more than 2 s newer, then trims local logs per type. The
        /// remote directory sits two levels above the INI directory: for
        /// "/a/b/c/ServerSettings.ini", the INI directory "/a/b/c" plus "../../SaveFiles/Logs"
        /// normalizes to "/a/SaveFiles/Logs".
        /// </summary>
        private static void SyncLogsIfNeeded(FtpClient client, string remoteServerSettingsPath, AppSettings settings, CancellationToken ct, IProgress<double>? progress)
        {
            // remote dir .../SaveFiles/Logs
            var localLogsDir = Path.Combine(AppPaths.CacheDir, "Logs");
            Directory.CreateDirectory(localLogsDir);

            // Relativen '../'-Pfad erst auflösen.
            var remoteLogsDir = NormalizeFtpPath(CombineFtp(GetRemoteDir(remoteServerSettingsPath), "../../SaveFiles/Logs"));

            FtpListItem[] items;
            try
            {
                // If the directory cannot be listed, the method returns at once, which also skips
                // CleanupLocalLogs.
                items = client.GetListing(remoteLogsDir, FtpListOption.ForceList);
            }
            catch (Exception)
            {
                // Logs optional
                return;
            }

            var total = items.Count(i => i.Type == FtpObjectType.File);
            var doneCount = 0;

            foreach (var it in items)
            {
                ct.ThrowIfCancellationRequested();
                if (it.Type != FtpObjectType.File) continue;

                // A listed name such as "../x" resolves outside localLogsDir and is skipped, so
                // log names can only write inside the logs folder.
                var localPath = Path.GetFullPath(Path.Combine(localLogsDir, it.Name));
                if (!IsInsideDirectory(localLogsDir, localPath))
                {
                    FtpDebugLog.Write("Log skipped (invalid name): " + it.Name);
                    continue;
                }
                // A negative listing size means unknown, so a separate SIZE request supplies it.
                long remoteSize = it.Size >= 0 ? it.Size : client.GetFileSize(it.FullName);
                DateTime remoteTimeUtc;
                // Falls "Modified" leer ist, nutzen wir MDTM.
                if (it.Modified == DateTime.MinValue)
                {
                    remoteTimeUtc = client.GetModifiedTime(it.FullName).ToUniversalTime();
                }
                else
                {
                    // A listing time without a kind is taken as UTC, not as local time.
                    remoteTimeUtc = it.Modified.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(it.Modified, DateTimeKind.Utc)
                        : it.Modified.ToUniversalTime();
                }

                bool needs = false;
                if (!File.Exists(localPath))
                {
                    needs = true;
                }
                else
                {
                    var li = new FileInfo(localPath);
                    // Vergleich Größe + Modified
                    long localSize = li.Length;
                    var localTimeUtc = li.LastWriteTimeUtc;

                    // Example: local write time 12:00:00 and remote time 12:00:03 trigger a
                    // download because 12:00:03 is later than 12:00:02. A remote time of 12:00:02
                    // does not, unless the sizes differ.
                    if (localSize != remoteSize) needs = true;
                    // toleranter Vergleich, wegen FTP/Dateisystem-Übergängen
                    if (remoteTimeUtc > localTimeUtc.AddSeconds(2)) needs = true;
                }

                if (needs)
                {
                    // Setting the local write time to the server time afterwards makes the next
                    // run's time comparison see the file as unchanged.
                    client.DownloadFile(localPath, it.FullName);
                    // Dateizeit an Server angleichen
                    try
                    {
                        File.SetLastWriteTimeUtc(localPath, remoteTimeUtc);
                    }
                    catch { }
                }

                // Logs cover 0.95–1.0. For example, 2 of 4 files gives 0.975. Skipped names are
                // counted in total but not in doneCount, so the last report can stay below 1.0.
                doneCount++;
                if (total > 0)
                {
                    var p = (double)doneCount / total;
                    progress?.Report(0.95 + p * 0.05);
                }
            }

            // Cleanup lokaler Logs
            CleanupLocalLogs(localLogsDir, settings.LogsKeepPerType);
        }

        /// <summary>
        /// The trailing separator keeps a sibling such as "Logs2" from passing as inside "Logs";
        /// the comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string fullPath)
        {
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void DownloadAdminIniFiles(FtpClient client, string remoteServerSettingsPath, string localAdminIni1Tmp, string localAdminIni2Tmp, IProgress<double>? progress)
        {
            var iniDir = GetRemoteDir(remoteServerSettingsPath);

            var p0 = NormalizeFtpPath(iniDir + "/ServerSettingsAdminUsers.ini");
            var p1 = NormalizeFtpPath(iniDir + "/AdminUsers.ini");

            FtpDebugLog.Write("AdminINI try: " + p0);
            var ok1 = TryDownloadFile(client, p0, localAdminIni1Tmp);
            FtpDebugLog.Write($"AdminINI result: {p0} -> {ok1}");
            // Each file that arrives adds 0.015. For example, if only the second file exists, the
            // reports are 0.92 and then 0.935.
            progress?.Report(0.92 + (ok1 ? 0.015 : 0));

            FtpDebugLog.Write("AdminINI try: " + p1);
            var ok2 = TryDownloadFile(client, p1, localAdminIni2Tmp);
            FtpDebugLog.Write($"AdminINI result: {p1} -> {ok2}");
            progress?.Report(0.92 + (ok1 ? 0.015 : 0) + (ok2 ? 0.015 : 0));
        }

        /// <summary>
        /// False for any exception and for any status other than Success; a partial .tmp is then
        /// deleted, so ReplaceOptionalWithRetry keeps the cached copy. Only command errors are
        /// written to the debug log.
        /// </summary>
        private static bool TryDownloadFile(FtpClient client, string remotePath, string localTmp)
        {
            FtpDebugLog.Write("DownloadFile: " + remotePath + " -> " + localTmp);
            try
            {
                var st = client.DownloadFile(localTmp, remotePath, FtpLocalExists.Resume, FtpVerify.None);
                if (st == FtpStatus.Success) return true;
            }
            catch (FluentFTP.Exceptions.FtpCommandException ex)
            {
                FtpDebugLog.Write($"AdminIni download failed: {remotePath} -> {ex.GetType().Name}: {ex.Message}");
            }
            catch (Exception)
            {
            }
            try { if (File.Exists(localTmp)) File.Delete(localTmp); } catch { }
            return false;
        }

        private static void ReplaceOptionalWithRetry(string tmpPath, string finalPath, CancellationToken ct)
        {
            if (!File.Exists(tmpPath)) return;
            ReplaceWithRetry(tmpPath, finalPath, ct);
        }

        /// <summary>
        /// Up to 10 tries, 150 ms apart. Before each retry the SQLite pools are cleared again,
        /// because an open database handle is the usual cause of the IOException.
        /// </summary>
        private static void ReplaceWithRetry(string tmpPath, string finalPath, CancellationToken ct)
        {
            const int attempts = 10;

            for (int i = 0; i < attempts; i++)
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    if (File.Exists(finalPath))
                        File.Delete(finalPath);

                    File.Move(tmpPath, finalPath);
                    return;
                }
                catch (IOException) when (i < attempts - 1)
                {
                    Thread.Sleep(150);
                    SqliteConnection.ClearAllPools();
                }
            }

            if (File.Exists(tmpPath))
            {
                try { File.Delete(tmpPath); } catch { }

                throw new IOException(
                    "Konnte Datei nicht ersetzen: " + Path.GetFileName(finalPath) +
                    " (Datei wird vermutlich noch benutzt)."
                );
            }
        }

        // ----------------------------
        // Helper
        // ----------------------------
        private static string GetRemoteDir(string remoteFilePath)
        {
            // A blank path gives the root "/".
            if (string.IsNullOrWhiteSpace(remoteFilePath)) return "/";

            // sanitize + normalize first (prevents double-slashes / weird results)
            remoteFilePath = NormalizeFtpPath(remoteFilePath);

            // Example: "/a/b/../c/f.ini" normalizes to "/a/c/f.ini", so the directory is "/a/c". A
            // file directly under root gives idx 0 and therefore "/".
            var idx = remoteFilePath.LastIndexOf('/');
            return idx > 0 ? remoteFilePath.Substring(0, idx) : "/";
        }

        /// <summary>
        /// Only the base is normalized; the relative part keeps its "..", so callers must pass the
        /// result through NormalizeFtpPath, as SyncLogsIfNeeded does.
        /// </summary>
        private static string CombineFtp(string baseDir, string relative)
        {
            baseDir = NormalizeFtpPath(baseDir).TrimEnd('/');
            relative = (relative ?? "").Replace('\\', '/').Trim();
            return baseDir + "/" + relative;
        }

        // Pfad „auflösen“: '.'/'..', doppelte Slashes, Backslashes.
        private static string NormalizeFtpPath(string p)
        {
            p = (p ?? "").Replace('\\', '/');
            if (!p.StartsWith("/")) p = "/" + p;

            // Example: "a\\b//./c/../d" becomes "/a/b//./c/../d" and splits into a, b, ., c, ..,
            // d. The stack ends as a, b, d, and Reverse restores push order to give "/a/b/d". A
            // ".." at the root is ignored, and empty input gives "/".
            var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var stack = new Stack<string>();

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

        /// <summary>
        /// Keeps the keepPerType newest files of each name type in the local logs folder and
        /// deletes the rest; failed deletes are ignored.
        /// </summary>
        private static void CleanupLocalLogs(string localLogsDir, int keepPerType)
        {
            // A negative value becomes 0, which deletes every local log.
            if (keepPerType < 0) keepPerType = 0;
            if (!Directory.Exists(localLogsDir)) return;

            var files = Directory.GetFiles(localLogsDir)
                .Select(p => new FileInfo(p))
                .ToList();

            // Gruppierung nach "Type" = alles vor dem ersten '_', '-' oder '.'.
            // Falls keine Trennzeichen: nimm den gesamten Dateinamen.
            string GetTypeKey(FileInfo fi)
            {
                // The extension is dropped first. "chat_x.log" gives "chat" and "kill.2.log" gives
                // "kill". "-" is only tried when there is no "_", so "a-b_c" gives "a-b". A
                // separator at index 0 keeps the whole name.
                var name = Path.GetFileNameWithoutExtension(fi.Name);
                var sep = name.IndexOf('_');
                if (sep < 0) sep = name.IndexOf('-');
                if (sep < 0) sep = name.IndexOf('.');
                return sep > 0 ? name.Substring(0, sep).ToLowerInvariant() : name.ToLowerInvariant();
            }

            var groups = files.GroupBy(GetTypeKey);
            foreach (var g in groups)
            {
                // Newest first; of two files with equal times, the larger one is kept first.
                var sorted = g.OrderByDescending(f => f.LastWriteTimeUtc)
                              .ThenByDescending(f => f.Length)
                              .ToList();

                var toDelete = sorted.Skip(keepPerType).ToList();
                foreach (var f in toDelete)
                {
                    try { f.Delete(); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes the entries of one directory to the debug log and catches any listing failure,
        /// logging the FTP reply code when there is one.
        /// </summary>
        private static void TryLogListing(FtpClient client, string dir, string tag)
        {
            try
            {
                FtpDebugLog.Write($"Listing {tag}: {dir}");
                var items = client.GetListing(dir, FtpListOption.ForceList);
                foreach (var it in items)
                {
                    FtpDebugLog.Write($"  {it.Type}  {it.Name}  size={it.Size}  modified={it.Modified:O}  full={it.FullName}");
                }
            }
            catch (Exception ex)
            {
                FtpDebugLog.Write($"Listing FAILED {tag}: {dir} -> {ex.GetType().Name}: {ex.Message}");

                if (ex is FluentFTP.Exceptions.FtpCommandException cex)
                    FtpDebugLog.Write("  FTP Code: " + cex.CompletionCode);
            }
        }

        // Fehlermeldung, die direkt dem Benutzer angezeigt werden kann.
        public sealed class UserMessageException : Exception
        {
            public UserMessageException(string message, Exception? inner = null) : base(message, inner) { }
        }
    }
}
