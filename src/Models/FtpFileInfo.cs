/*
 * Carries one remote file's name, size and last modification time.
 */
namespace ScumDBTool.Models;

public sealed class FtpFileInfo
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public DateTime LastModified { get; set; }
}
