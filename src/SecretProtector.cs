/*
 * Picks a secret protector by operating system: on Windows, DPAPI bound to the current user with a
 * fixed entropy value; elsewhere, AES-256-GCM with a 32-byte key kept in dev-key.bin under the
 * data directory. The file protector reads the key, or creates it if missing, on every Protect and
 * Unprotect call. Its output layout is a 12-byte nonce, a 16-byte tag, then the ciphertext, and
 * Unprotect relies on it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace SyriMex.Core;

/// <summary>Выбор защитника под ОС.</summary>
public static class SecretProtector
{
    public static ISecretProtector Create(string dataDir) =>
        OperatingSystem.IsWindows()
            ? new DpapiProtector()
            : new FileKeyProtector(Path.Combine(dataDir, "dev-key.bin"));
}

/// <summary>Windows: DPAPI с привязкой к текущему пользователю.</summary>
[SupportedOSPlatform("windows")]
sealed class DpapiProtector : ISecretProtector
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("app.syrimex.player");

    public byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>
/// Не-Windows: AES-256-GCM, ключ в файле 0600 (DataDir/dev-key.bin).
/// Конфиг + ключ = секреты портала, каталог данных не публиковать.
/// </summary>
[UnsupportedOSPlatform("windows")]
sealed class FileKeyProtector : ISecretProtector
{
    string keyFile;

    public FileKeyProtector(string keyFile)
    {
        this.keyFile = keyFile;
    }

    byte[] Key()
    {
        if (File.Exists(keyFile)) return ReadKey();
        // Два процесса могут создавать ключ одновременно. Проигравший
        // FileMode.CreateNew ловит IOException — действующий ключ вместо падения.
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using (var fs = new FileStream(keyFile, FileMode.CreateNew,
                FileAccess.Write, FileShare.Read))
            {
                // Owner-only permissions are applied right after the file is created and before
                // the key bytes are written to it.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                fs.Write(key);
                fs.Flush(flushToDisk: true);   // ключ нельзя потерять по пути к диску
                return key;
            }
        }
        catch (IOException) when (File.Exists(keyFile)) { return ReadKey(); }
    }

    byte[] ReadKey()
    {
        byte[] TryRead(string path)
        {
            try { return File.ReadAllBytes(path); }
            catch (IOException) { return Array.Empty<byte>(); }
        }
        // Секреты от чужого ключа страшнее чем невозможность запуска.
        var key = TryRead(keyFile);
        // A reader can open the file after another process creates it but before that process
        // writes the key, so short reads are retried up to 50 times, 10 ms apart. A length other
        // than 32 after that throws.
        for (int i = 0; i < 50 && key.Length < 32; i++)
        {
            Thread.Sleep(10);
            key = TryRead(keyFile);
        }
        if (key.Length != 32) throw new CryptographicException("Damaged key file");
        return key;
    }

    public byte[] Protect(byte[] plain)
    {
        // A fresh random nonce on each call means the same plaintext encrypts differently every
        // time.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Key(), 16))
            aes.Encrypt(nonce, plain, ct, tag);
        // A 5-byte secret becomes 12 + 16 + 5 = 33 bytes.
        return [.. nonce, .. tag, .. ct];
    }

    public byte[] Unprotect(byte[] data)
    {
        // Anything under 28 bytes cannot hold a nonce and tag. Decrypt throws if the tag does not
        // match the data and key.
        if (data.Length < 12 + 16) throw new CryptographicException("Damaged secret file");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return plain;
    }
}
