/*
 * Declares plain file access in the app's data folder alongside reading resources embedded in the
 * program's assembly. Save, Copy and Delete report success as a bool, and reads return bytes, text
 * or name lists.
 */
namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Files in the app's data folder, and the embedded resources of the program's assembly.
    /// </summary>
    public interface IStorageService
    {
        List<string> ManifestFiles();
        bool ManifestFileExists(string resource);
        string GetManifestFile(string resource);
        bool Exists(string pathName);
        bool Copy(string sourcePathName, string destinationPathName);
        bool Delete(string pathName);
        byte[] GetFileAsBytes(string pathName);
        string GetFileAsString(string pathName);
        bool Save(string pathName, string content);
        bool Save(string pathName, byte[] content);
        bool Save(string pathName, Stream content);
        byte[] GetBytes(Stream stream, int count);
        byte[] GetBytes(Stream content);
        long GetFilesize(string pathName);
        List<string> GetFileNames(string pathName);
        List<string> GetDirectories(string pathName);
        string GetFilePath(string fileName);
    }
}
