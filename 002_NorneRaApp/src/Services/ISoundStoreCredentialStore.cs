/*
 * Contract for a sound store API key: load it, save it or clear it.
 */
using Microsoft.AspNetCore.DataProtection;

namespace NorneRa.App.Services;

public interface ISoundStoreCredentialStore
{
    string? LoadApiKey();
    void SaveApiKey(string apiKey);
    void Clear();
}
