using ScumDBTool.Models;

namespace ScumDBTool.Services;

/// <summary>
/// FTP-Zugriff für den Elevated-User-Editor; Namen werden relativ zum Ordner von RemoteDbPath aufgelöst.
/// </summary>
public interface IFtpService
{
    Task<bool> FileExistsAsync(string remoteName);
    Task<List<FtpFileInfo>> ListFilesAsync(string remoteDirectory = "");
    Task DownloadFileAsync(string remoteName, string localPath);
}
