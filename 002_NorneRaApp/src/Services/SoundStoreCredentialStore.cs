using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using NorneRa.App.Utils;

namespace NorneRa.App.Services;

/// <summary>
/// Keeps the store's api key protected with ASP.NET Core Data Protection in a file in the app's
/// data folder; the protection keys live beside it.
/// </summary>
public sealed class SoundStoreCredentialStore : ISoundStoreCredentialStore
{
    private readonly string _filePath;
    private readonly IDataProtector _protector;

    /// <param name="folder">The folder holding the key file; the app's data folder when null.</param>
    public SoundStoreCredentialStore(string? folder = null)
    {
        folder ??= UserFolders.AppData;
        _filePath = Path.Combine(folder, "store-key.dat");
        _protector = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(folder, "keys")),
                builder => builder.SetApplicationName("NorneRa"))
            .CreateProtector("NorneRa.SoundStore.ApiKey");
    }

    /// <summary>The saved key, or null when none is saved or it can no longer be read.</summary>
    public string? LoadApiKey()
    {
        try
        {
            return File.Exists(_filePath) ? _protector.Unprotect(File.ReadAllText(_filePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            ErrorLog.Write("Read saved sign-in", ex);
            return null;
        }
    }

    public void SaveApiKey(string apiKey)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, _protector.Protect(apiKey));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            ErrorLog.Write("Save sign-in", ex);
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Forget sign-in", ex);
        }
    }
}
