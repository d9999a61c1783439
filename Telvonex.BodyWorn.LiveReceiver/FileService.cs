/*
 * Passes each call straight to FileStream, Directory.EnumerateFiles or the static File methods,
 * adding no checks or caching, so their exceptions reach the caller unchanged.
 */
namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// IFileService over System.IO.
/// </summary>
internal class FileService : IFileService
{
    public Stream Open(string path, FileMode mode, FileAccess access, FileShare share) => new FileStream(path, mode, access, share);

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern) => Directory.EnumerateFiles(path, searchPattern);

    public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

    public void Delete(string path) => File.Delete(path);
}
