/*
 * Keeps the account list in one file as JSON passed through an ISecretProtector. Load reverses
 * Save, and returns an empty list when the file is missing or can't be unprotected.
 */
using System.Text.Json;

namespace SyriMex.Core;

public sealed class AccountStore
{
    private readonly ISecretProtector protector;
    private readonly string file;

    public AccountStore(ISecretProtector protector, string file)
    {
        this.protector = protector;
        this.file = file;
    }

    public static AccountStore Default() => new(SecretProtector.Create(AppPaths.Root), AppPaths.File("accounts.bin"));

    public List<Account> Load()
    {
        if (!File.Exists(file)) return [];
        try { return JsonSerializer.Deserialize<List<Account>>(protector.Unprotect(File.ReadAllBytes(file))) ?? []; }
        catch (System.Security.Cryptography.CryptographicException) { return []; } // machine key changed
    }

    public void Save(IEnumerable<Account> accounts)
    {
        var bytes = protector.Protect(JsonSerializer.SerializeToUtf8Bytes(accounts.ToList()));
        var tmp = file + ".tmp";
        // Writing a temp file and then moving it over the real one means a crash mid-write can't
        // leave a half-written accounts file.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, file, overwrite: true);
    }
}
