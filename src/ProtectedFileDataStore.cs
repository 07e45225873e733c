/*
 * Implements the Google API client's IDataStore by saving each key's value as its own file of
 * DPAPI-protected JSON under ApplicationData\GBucketWinApp. Store serializes, protects for the
 * current user and writes the file. Get reverses those steps and returns default when the file is
 * absent or unreadable. Every method works synchronously and returns an already completed task.
 */
using System.Text.Json;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Google.Apis.Util.Store;
using System.Threading.Tasks;

public class ProtectedFileDataStore : IDataStore
{
    private readonly string folderPath;

    public ProtectedFileDataStore(string folderName)
    {
        string basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GBucketWinApp"
        );
        // A null folderName falls back to "token_store". CreateDirectory does nothing if the
        // folder already exists.
        folderPath = Path.Combine(basePath, folderName ?? "token_store");
        Directory.CreateDirectory(folderPath);
    }

    private string GetPathForKey(string key)
    {
        // escape file-unsafe characters
        string safeKey = Uri.EscapeDataString(key);
        // EscapeDataString percent-encodes characters such as ':' and '/', so each key maps to one
        // file name inside the folder; for example, "user:1" becomes "user%3A1".
        return Path.Combine(folderPath, safeKey);
    }

    public Task StoreAsync<T>(string key, T value)
    {
        string path = GetPathForKey(key);
        string json = JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = false });

        byte[] plain = Encoding.UTF8.GetBytes(json);
        // CurrentUser scope means only the same Windows user can unprotect the file.
        byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

        // Overwrites any earlier value for the same key.
        File.WriteAllBytes(path, protectedBytes);
        return Task.CompletedTask;
    }

    public Task<T> GetAsync<T>(string key)
    {
        string path = GetPathForKey(key);
        // A missing file yields default(T), which is null for reference types.
        if (!File.Exists(path))
            return Task.FromResult<T>(default);

        try
        {
            byte[] protectedBytes = File.ReadAllBytes(path);
            byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            string json = Encoding.UTF8.GetString(plain);

            // A corrupt file, a file from another user or a JSON mismatch lands in the catch and
            // also yields default.
            T result = JsonSerializer.Deserialize<T>(json);
            return Task.FromResult(result);
        }
        catch
        {
            // if anything fails, treat as no token
            return Task.FromResult<T>(default);
        }
    }

    public Task DeleteAsync<T>(string key)
    {
        string path = GetPathForKey(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        // Only top-level files are deleted. A failed delete is skipped so the remaining files are
        // still removed.
        foreach (var file in Directory.GetFiles(folderPath))
        {
            try { File.Delete(file); }
            catch { /* ignore */ }
        }
        return Task.CompletedTask;
    }
}
