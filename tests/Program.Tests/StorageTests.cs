/*
 * Exercises the storage, encryption, secure-storage and persistence services taken from the shared
 * test app against the device file system. Each test writes under its own folder or file names and
 * removes or overwrites them, so the tests do not read each other's files. Plain storage calls are
 * used to inspect and alter what the encryption and persistence layers wrote. This shows that the
 * stored bytes are not plain text and that a changed byte is refused.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Toolbox.Mobile.Business.Managers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Program.Tests;

/// <summary>
/// A record, so Assert.Equal compares a read-back note by its title and count rather than by
/// reference.
/// </summary>
public record StoredNote(string Title, int Count);

[JsonSerializable(typeof(StoredNote))]
public partial class TestSerializerContext : JsonSerializerContext;

public class StorageTests
{
    private readonly IStorageService _storage = TestApp.Get<IStorageService>();
    private readonly IEncryptionService _encryption = TestApp.Get<IEncryptionService>();
    private readonly IPersistenceService _persistence = TestApp.Get<IPersistenceService>();

    [Fact]
    public void Files_are_saved_read_copied_listed_and_deleted()
    {
        Assert.True(_storage.Save("storage/a.txt", "hello"));
        // Save takes a string, a byte array or a stream, and each of the three overloads reports
        // success.
        Assert.True(_storage.Save("storage/b.bin", new byte[] { 1, 2, 3 }));
        Assert.True(_storage.Save("storage/c.bin", new MemoryStream(new byte[] { 4, 5 })));
        Assert.Equal("hello", _storage.GetFileAsString("storage/a.txt"));
        Assert.Equal(new byte[] { 4, 5 }, _storage.GetFileAsBytes("storage/c.bin"));
        // The byte array saved at b.bin has three elements, so its size is 3.
        Assert.Equal(3, _storage.GetFilesize("storage/b.bin"));

        Assert.True(_storage.Copy("storage/a.txt", "storage/copies/a.txt"));
        // Only the three files directly in storage are listed, not copies/a.txt. Names are reduced
        // to file names and sorted, so the listing order does not matter.
        Assert.Equal(new[] { "a.txt", "b.bin", "c.bin" }, _storage.GetFileNames("storage/").Select(Path.GetFileName).Order());
        // The copy made just above created copies, the only subfolder.
        Assert.Single(_storage.GetDirectories("storage"));

        Assert.True(_storage.Delete("storage/a.txt"));
        Assert.False(_storage.Exists("storage/a.txt"));
        // Deleting the folder also removes its subfolder and the copy inside it.
        Assert.True(_storage.Delete("storage"));
        Assert.False(_storage.Exists("storage/copies/a.txt"));
        // A blank path is refused with false rather than an exception.
        Assert.False(_storage.Delete(" "));
        // Reading or copying a missing file gives null or false instead of throwing.
        Assert.Null(_storage.GetFileAsBytes("storage/missing.bin"));
        Assert.False(_storage.Copy("storage/missing.bin", "storage/other.bin"));
    }

    [Fact]
    public void Embedded_resources_are_listed_by_the_program_assembly()
    {
        var files = _storage.ManifestFiles();
        // Every listed resource is found again by its upper-cased name, so the lookup ignores
        // case.
        Assert.All(files, name => Assert.True(_storage.ManifestFileExists(name.ToUpperInvariant())));
        Assert.False(_storage.ManifestFileExists("no.such.resource"));
        // Assert.Single also requires that exactly one resource ends with Labels.xaml.
        Assert.Contains("<ResourceDictionary", _storage.GetManifestFile(Assert.Single(files, name => name.EndsWith("Labels.xaml"))));
    }

    [Fact]
    public async Task Encrypted_files_and_strings_read_back_and_a_tampered_file_is_refused()
    {
        Assert.True(await _encryption.SaveAsString("secret.txt", "top secret"));
        // The stored bytes must not contain the plain text, which shows the file was encrypted.
        Assert.DoesNotContain("top secret", Encoding.UTF8.GetString(_storage.GetFileAsBytes("secret.txt")));
        Assert.Equal("top secret", await _encryption.LoadAsString("secret.txt"));

        var bytes = _storage.GetFileAsBytes("secret.txt");
        // Flipping every bit of the last byte alters the file on disk. LoadAsString then gives
        // null, without throwing or returning altered text.
        bytes[^1] ^= 0xFF;
        _storage.Save("secret.txt", bytes);
        Assert.Null(await _encryption.LoadAsString("secret.txt"));
        Assert.Null(await _encryption.LoadAsString("never-written.txt"));

        var encrypted = await _encryption.EncryptString("a string");
        Assert.NotEqual("a string", encrypted);
        Assert.Equal("a string", await _encryption.DecryptString(encrypted));

        var note = new StoredNote("note", 2);
        var asString = await _encryption.SerialiseAsString(TestSerializerContext.Default, note);
        Assert.Equal(note, await _encryption.DeserialiseFromString<StoredNote>(TestSerializerContext.Default, asString));
        // The serialised string is Base64, so it can be decoded, altered in its last byte and
        // encoded again.
        var tampered = Convert.FromBase64String(asString);
        tampered[^1] ^= 0xFF;
        Assert.Null(await _encryption.DeserialiseFromString<StoredNote>(TestSerializerContext.Default, Convert.ToBase64String(tampered)));
    }

    [Fact]
    public void A_string_encrypted_with_a_given_aes_key_decrypts_with_that_key()
    {
        using var aes = Aes.Create();
        aes.GenerateIV();
        // The UTF-8 form of "shared" is six bytes, so the whole plain text is passed as a count of
        // 6.
        var cipher = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes("shared"), 0, 6);
        // The content is laid out as the IV followed by the cipher text, all in Base64, the form
        // the two-argument DecryptString is given here.
        var content = Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());

        Assert.Equal("shared", _encryption.DecryptString(content, Convert.ToBase64String(aes.Key)));
        // With a key other than the one that encrypted, the call gives null rather than an
        // exception.
        Assert.Null(_encryption.DecryptString(content, Convert.ToBase64String(new byte[32])));
    }

    [Fact]
    public async Task Keys_are_made_once_and_kept_in_secure_storage_or_preferences()
    {
        var manager = TestApp.Get<EncryptionManager>();
        var secureStorage = TestApp.Get<ISecureStorageService>();
        // Key names of this test's own, so that no other test's purge or cached key is in the way.
        await _encryption.EncryptString("x", "SecureKey", null, "SecureHmac");
        // The first encryption under a new key name makes a key and stores it in secure storage
        // under that name.
        var key = await secureStorage.GetString("SecureKey");
        Assert.False(string.IsNullOrEmpty(key));
        await _encryption.EncryptString("y", "SecureKey", null, "SecureHmac");
        // A second encryption reuses the stored key instead of making a new one.
        Assert.Equal(key, await secureStorage.GetString("SecureKey"));

        // With IsEncrypted off, new keys go to Preferences and not to secure storage. The finally
        // block turns it back on so that later tests use secure storage again.
        manager.IsEncrypted = false;
        try
        {
            await _encryption.EncryptString("z", "PreferencesKey", null, "PreferencesHmac");
            Assert.False(string.IsNullOrEmpty(Preferences.Get("PreferencesKey", null)));
            Assert.Null(await secureStorage.GetString("PreferencesKey"));
        }
        finally
        {
            manager.IsEncrypted = true;
        }
    }

    [Fact]
    public async Task Secure_storage_keeps_strings_and_bytes_until_removed_or_purged()
    {
        var secureStorage = TestApp.Get<ISecureStorageService>();
        await secureStorage.SetString("name", "value");
        await secureStorage.SetBytes("bytes", new byte[] { 65, 0, 0, 0 });
        Assert.Equal("value", await secureStorage.GetString("name"));
        Assert.Equal(new byte[] { 65, 0, 0, 0 }, await secureStorage.GetBytes("bytes"));
        // The byte values are arbitrary, and the check is only that they come back unchanged.
        var key = new byte[] { 0x00, 0xD8, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 7 };
        await secureStorage.SetBytes("key", key);
        Assert.Equal(key, await secureStorage.GetBytes("key"));

        // RemoveKey reports true for a key that was present, and the key then reads as null.
        Assert.True(secureStorage.RemoveKey("name"));
        Assert.Null(await secureStorage.GetString("name"));
        // Purging also removes keys that were never removed one by one, such as bytes.
        secureStorage.PurgePreviousInstallation();
        Assert.Null(await secureStorage.GetBytes("bytes"));
    }

    [Fact]
    public async Task Persistence_serialises_objects_and_streams_to_encrypted_files()
    {
        await _persistence.Serialise(TestSerializerContext.Default, "persisted/note.json", new StoredNote("kept", 1));
        Assert.True(_persistence.Exists("persisted/note.json"));
        Assert.Equal(new StoredNote("kept", 1), await _persistence.Deserialise<StoredNote>(TestSerializerContext.Default, "persisted/note.json"));

        Assert.True(await _persistence.Save("persisted/data.bin", new MemoryStream(new byte[] { 9, 8 })));
        byte[] loaded = null;
        // Load hands the decrypted content to the callback as a stream, which GetBytes reads into
        // an array.
        await _persistence.Load("persisted/data.bin", stream => loaded = TestApp.Get<IStorageService>().GetBytes(stream));
        Assert.Equal(new byte[] { 9, 8 }, loaded);

        Assert.True(_persistence.Copy("persisted/note.json", "persisted/copy/note.json"));
        // Two files are counted, note.json and data.bin, because the copy in the copy subfolder is
        // not included.
        Assert.Equal(2, _persistence.GetFiles("persisted/").Count);
        Assert.Single(_persistence.GetFolders("persisted"));
        Assert.True(_persistence.Delete("persisted"));
        // After the folder is deleted, Deserialise gives null for the missing file rather than
        // throwing.
        Assert.Null(await _persistence.Deserialise<StoredNote>(TestSerializerContext.Default, "persisted/note.json"));
    }
}
