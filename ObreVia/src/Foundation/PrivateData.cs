using System.Security.Cryptography;

using ObreVia.Platform;

namespace ObreVia.Foundation;

/// <summary>
/// Files only this user should read (saved signatures, certificates and their keys): encrypted with
/// AES-GCM, written with mode 0600 in folders of mode 0700. The key lives in the desktop's keyring
/// (the Secret Service) when the session bus has one, else in a key file beside the data.
/// </summary>
public static class PrivateData
{
    private static readonly Dictionary<string, string> KeyAttributes = new()
    {
        ["application"] = AppInfo.Id,
        ["purpose"] = "private-data",
    };

    private static readonly object Gate = new();
    private static byte[]? s_key;
    private static string? s_store;

    /// <summary>Where the key is kept: "secret-service" or "file"; null when it could not be had.</summary>
    public static string? KeyStore
    {
        get
        {
            try { Key(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Log.Write(error); }
            return s_store;
        }
    }

    private static string KeyFile => Path.Combine(AppInfo.DataFolder, "private-data.key");

    /// <summary>The contents of a file written by <see cref="Write"/>, or null when there is no such file.</summary>
    public static byte[]? Read(string path)
    {
        if (!File.Exists(path)) return null;
        byte[] stored = File.ReadAllBytes(path);
        const int Head = 12 + 16;
        if (stored.Length < Head) throw new CryptographicException("The file is too short.");
        byte[] data = new byte[stored.Length - Head];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(stored.AsSpan(0, 12), stored.AsSpan(Head), stored.AsSpan(12, 16), data);
        return data;
    }

    /// <summary>Encrypts <paramref name="data"/> into <paramref name="path"/>, creating its folders; the old file is replaced whole.</summary>
    public static void Write(string path, byte[] data)
    {
        byte[] stored = new byte[12 + 16 + data.Length];
        RandomNumberGenerator.Fill(stored.AsSpan(0, 12));
        using (var aes = new AesGcm(Key(), 16))
            aes.Encrypt(stored.AsSpan(0, 12), data, stored.AsSpan(28), stored.AsSpan(12, 16));
        AppInfo.WritePrivateFile(Path.GetFullPath(path), stored);
    }

    /// <summary>The key: from the keyring, else the key file, else a new one kept in the keyring when it takes it.</summary>
    private static byte[] Key()
    {
        lock (Gate)
        {
            if (s_key is not null) return s_key;
            // The keyring is asked on the thread pool: its replies must not wait for the UI thread
            // this may be blocking.
            if (Run(() => SecretService.LookupAsync(KeyAttributes)) is { Length: 32 } kept)
                return Keep(kept, "secret-service");
            if (File.Exists(KeyFile) && File.ReadAllBytes(KeyFile) is { Length: 32 } filed)
                return Keep(filed, "file");

            byte[] key = RandomNumberGenerator.GetBytes(32);
            if (Run(() => SecretService.StoreAsync(AppInfo.Name, KeyAttributes, key)))
                return Keep(key, "secret-service");
            AppInfo.WritePrivateFile(KeyFile, key);
            return Keep(key, "file");
        }
    }

    private static byte[] Keep(byte[] key, string store)
    {
        s_store = store;
        return s_key = key;
    }

    private static T? Run<T>(Func<Task<T>> call)
    {
        try { return Task.Run(call).GetAwaiter().GetResult(); }
        catch (Exception error)
        {
            // A keyring that fails is a keyring not there.
            Log.Write(error);
            return default;
        }
    }
}
