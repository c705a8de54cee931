/*
 * Reads and writes app files and reads text resources embedded in an assembly. Every file path
 * passes through GetFilePath, which joins it to GetLibraryPath (the MAUI app data directory unless
 * overridden). File methods share one static semaphore across all instances, so only one of them
 * runs at a time in the process. Each waits up to 5000 ms; on timeout or on a caught exception it
 * logs and returns false, null or 0 instead of throwing. The stream helpers, the extension and
 * temp-name methods and the resource methods do not take the semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    public class StorageService : IStorageService
    {
        /// <summary>
        /// Uses the assembly that defines IStorageService, which need not be the one holding the
        /// caller's resources; the generic form picks another assembly.
        /// </summary>
        public List<string> ManifestFiles() => ManifestFiles<IStorageService>();

        public string GetManifestFile(string resource) => GetManifestFile<IStorageService>(resource);

        /// <summary>
        /// Builds a new list on every call, so callers may change it without affecting later
        /// results.
        /// </summary>
        public List<string> ManifestFiles<T>()
            // Get the assembly containing the type T
            => typeof(T).Assembly
                        // Get the names of all embedded resources in the assembly
                        .GetManifestResourceNames()
                        // Convert the result to a list of strings
                        .ToList();

        public bool ManifestFileExists(string resource)
            // Call the generic version of ManifestFileExists with the IStorageService type
            => ManifestFileExists<IStorageService>(resource);

        /// <summary>
        /// This check ignores case, while GetManifestResourceStream in GetManifestFile matches
        /// names exactly, so a name that passes here with different casing can still fail to open.
        /// A null resource throws.
        /// </summary>
        public bool ManifestFileExists<T>(string resource)
            // Get the list of all embedded resources in the assembly
            => ManifestFiles<T>()
                // Check if the list contains a resource with the given name, ignoring case
                .Exists(a => resource.Equals(a, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// Not guarded by the semaphore or a try: an unknown name gives a null stream, and
        /// StreamReader then throws ArgumentNullException to the caller.
        /// </summary>
        public string GetManifestFile<T>(string resource)
        {
            // Open a stream to the embedded resource with the given name in the assembly that contains the type T
            using var stream = typeof(T).Assembly.GetManifestResourceStream(resource);

            // Create a stream reader to read the resource as text
            using var reader = new StreamReader(stream);

            // Read and return the resource as a string
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Static with a count of 1, so it serialises file operations across all StorageService
        /// instances. It is not reentrant: a guarded method that called another guarded method
        /// would block on itself until the timeout and then fail.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private const int _millisecondsSemaphoreDuration = 5000; // 5 segundos

        /// <summary>
        /// Returns false when the file is absent, but also when the semaphore times out or an
        /// exception occurs, so false does not prove the file is missing.
        /// </summary>
        public bool Exists(string pathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {
                try
                {
                    string fileName = GetFilePath(pathName);
                    return File.Exists(fileName);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return false;
        }

        /// <summary>
        /// Overwrites an existing destination and creates its folder first. A missing source is
        /// logged, then File.Copy throws FileNotFoundException, which is caught, so the result is
        /// false. Returns true only when the destination exists afterwards.
        /// </summary>
        public bool Copy(string sourcePathName, string destinationPathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string sourceFileName = GetFilePath(sourcePathName);
                    if (sourceFileName != null)
                    {
                        if (!File.Exists(sourceFileName))
                        {
                            Logger.Exception(new Exception("Source file not found, failed copy"));
                        }
                        string destinationFileName = GetFilePath(destinationPathName);

                        string directoryName = Path.GetDirectoryName(destinationFileName);
                        if (directoryName != null && !Directory.Exists(directoryName))
                        {
                            _ = Directory.CreateDirectory(directoryName);
                        }

                        File.Copy(sourceFileName, destinationFileName, true);
                        return File.Exists(destinationFileName);
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return false;
        }

        /// <summary>
        /// Null or blank paths return false without waiting on the semaphore. A directory is
        /// removed with all its contents. Returns true even when nothing existed at the path, so
        /// true means the path is gone, not that something was deleted.
        /// </summary>
        public bool Delete(string pathName)
        {
            if (!string.IsNullOrWhiteSpace(pathName))
            {
                if (_semaphore.Wait(_millisecondsSemaphoreDuration))
                {

                    try
                    {
                        string fullPath = GetFilePath(pathName);

                        if (File.Exists(fullPath))
                        {
                            File.Delete(fullPath);
                        }
                        else if (Directory.Exists(fullPath))
                        {
                            Directory.Delete(fullPath, true);
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }
                    finally
                    {
                        _ = _semaphore.Release();
                    }
                }
                else
                {
                    Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
                }
            }
            return false;
        }

        /// <summary>
        /// Null means a missing file, a timeout or a logged read error; a present but empty file
        /// gives an empty array.
        /// </summary>
        public byte[] GetFileAsBytes(string pathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string fileName = GetFilePath(pathName);
                    if (!File.Exists(fileName))
                    {
                        return null;
                    }
                    return File.ReadAllBytes(fileName);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return null;
        }

        public string GetFileAsString(string pathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string fileName = GetFilePath(pathName);
                    // FileShare.ReadWrite lets the read succeed while another handle has the file
                    // open for writing. A missing file throws here and is logged, unlike
                    // GetFileAsBytes, which checks first.
                    using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    byte[] fileContent = GetBytes(stream);
                    // Encoding.Default is UTF-8 on .NET Core and later. If GetBytes returned null,
                    // GetString throws and the method returns null.
                    return System.Text.Encoding.Default.GetString(fileContent);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return null;
        }

        /// <summary>
        /// Replaces any existing file and creates missing parent folders first; File.WriteAllText
        /// writes UTF-8 without a byte order mark.
        /// </summary>
        public bool Save(string pathName, string content)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string fileName = GetFilePath(pathName);
                    string directoryName = Path.GetDirectoryName(fileName);
                    if (directoryName != null && !Directory.Exists(directoryName))
                    {
                        _ = Directory.CreateDirectory(directoryName);
                    }
                    File.WriteAllText(fileName, content);
                    Logger.Info("Saved " + fileName);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return false;
        }

        /// <summary>
        /// Same steps as the string overload. A null array makes WriteAllBytes throw, which is
        /// logged and yields false.
        /// </summary>
        public bool Save(string pathName, byte[] content)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string fileName = GetFilePath(pathName);
                    string directoryName = Path.GetDirectoryName(fileName);
                    if (directoryName != null && !Directory.Exists(directoryName))
                    {
                        _ = Directory.CreateDirectory(directoryName);
                    }
                    File.WriteAllBytes(fileName, content);
                    Logger.Info("Saved " + fileName);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return false;
        }

        /// <summary>
        /// Takes no semaphore itself: the stream is read into memory first, and then the byte
        /// overload acquires it. If GetBytes returns null, that overload logs the error and returns
        /// false. A null or unreadable stream returns false directly.
        /// </summary>
        public bool Save(string pathName, Stream content)
        {
            try
            {
                if (content != null && content.CanRead)
                {
                    return Save(pathName, GetBytes(content));
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Loops until count bytes are read or the stream ends, since one Read call may return
        /// fewer bytes than asked. A returned array always has length count: with count 10 and 6
        /// bytes left, the last 4 entries stay zero. A negative count throws before the try and
        /// reaches the caller.
        /// </summary>
        public byte[] GetBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            try
            {
                for (int offset = 0; offset < count;)
                {
                    int read = stream.Read(bytes, offset, count - offset);
                    if (read == 0)
                    {
                        break;
                    }
                    offset += read;
                }
                return bytes;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the whole content regardless of the current position. A MemoryStream goes
        /// through ToArray; a seekable stream is rewound to 0 first and is left at its end. A
        /// non-seekable stream is copied only from its current position. Null, unreadable or
        /// failing streams give null.
        /// </summary>
        public byte[] GetBytes(Stream content)
        {
            if (content != null && content.CanRead)
            {
                try
                {
                    // 1) Si ya es MemoryStream, copia directo
                    if (content is MemoryStream ms)
                    {
                        // ToArray devuelve solo la parte utilizada (no el buffer interno completo)
                        return ms.ToArray();
                    }

                    // 2) Para streams genéricos, volca a MemoryStream y copia
                    using var mem = new MemoryStream();

                    // Si el stream admite Seek, empieza al principio por seguridad
                    if (content.CanSeek)
                    {
                        content.Position = 0;
                    }

                    content.CopyTo(mem);
                    return mem.ToArray();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 for an empty file, but also for a missing file (FileInfo.Length throws and is
        /// logged) and on semaphore timeout, so 0 alone cannot tell these apart.
        /// </summary>
        public long GetFilesize(string pathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    // get the file info for the specified path
                    var fileInfo = new FileInfo(GetFilePath(pathName));

                    // return the length of the file in bytes
                    return fileInfo.Length;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning 0");
            }
            return 0;

        }

        /// <summary>
        /// Includes the leading dot: "a/report.pdf" gives ".pdf", and a name without an extension
        /// gives an empty string.
        /// </summary>
        public string GetExtension(string filePath) => Path.GetExtension(filePath);

        /// <summary>
        /// Lists the folder that contains pathName, not pathName itself: "docs/a.txt" lists the
        /// files in the app data docs folder, while "docs" lists the app data root. Results are
        /// full paths and are not recursive; null when the folder is missing, on error or on
        /// timeout.
        /// </summary>
        public List<string> GetFileNames(string pathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string fileName = Path.GetDirectoryName(GetFilePath(pathName));
                    if (Directory.Exists(fileName))
                    {
                        var result = Directory.EnumerateFiles(fileName);
                        return result?.ToList();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return null;
        }

        public List<string> GetDirectories(string pathName)
        {
            if (_semaphore.Wait(_millisecondsSemaphoreDuration))
            {

                try
                {
                    string fileName = GetFilePath(pathName);
                    // Falls back to the parent when the path is not an existing directory: "docs"
                    // lists the subfolders of docs when it exists, and "docs/a.txt" also lists the
                    // subfolders of docs.
                    if (fileName != null && !Directory.Exists(fileName))
                    {
                        fileName = Path.GetDirectoryName(fileName);
                    }
                    if (Directory.Exists(fileName))
                    {
                        var result = Directory.EnumerateDirectories(fileName);
                        return result?.ToList();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _ = _semaphore.Release();
                }
            }
            else
            {
                Logger.Warn($"Failed to get semaphore waiting {_millisecondsSemaphoreDuration}ms, cancelling operation and returning null");
            }
            return null;
        }

        /// <summary>
        /// Path.Combine returns the second argument unchanged when it is rooted, so an absolute
        /// path, such as one from GetTempFilePath, bypasses the app data directory.
        /// </summary>
        public string GetFilePath(string fileName) => Path.Combine(GetLibraryPath(), fileName);

        /// <summary>
        /// Virtual so a subclass can move every path-based method to another root; this is the only
        /// place the root is chosen.
        /// </summary>
        public virtual string GetLibraryPath() => Microsoft.Maui.Storage.FileSystem.AppDataDirectory;

        /// <summary>
        /// Path.GetRandomFileName already returns an 8.3 name with its own extension, so "pdf"
        /// yields a name with two dots ending in .pdf. A type given as ".pdf" would produce two
        /// adjacent dots.
        /// </summary>
        public string GetTempFilename(string fileType) => Path.GetRandomFileName() + "." + fileType;

        /// <summary>
        /// Plain concatenation works because Path.GetTempPath ends with a directory separator. The
        /// file is neither created nor reserved.
        /// </summary>
        public string GetTempFilePath(string fileType) => Path.GetTempPath() + GetTempFilename(fileType);
    }
}
