using NorneRa.App.Models;

namespace NorneRa.App.Services;

/// <summary>
/// The purchased packs, or why they couldn't be listed; CredentialRejected is set when the store
/// refused the api key.
/// </summary>
public sealed record SoundStoreCollectionResult(
    bool Success,
    IReadOnlyList<SoundPack> Packs,
    string? ErrorMessage,
    bool CredentialRejected);
