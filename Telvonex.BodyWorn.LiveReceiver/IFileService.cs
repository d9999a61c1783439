/*
 * Puts the file-system calls the receiver needs behind an interface, so callers can use a
 * substitute instead of the real disk.
 */
namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface IFileService
    {
        Stream Open(string path, FileMode mode, FileAccess access, FileShare share);

        IEnumerable<string> EnumerateFiles(string path, string searchPattern);

        DateTime GetLastWriteTimeUtc(string path);
        
        void Delete(string path);
    }
}
