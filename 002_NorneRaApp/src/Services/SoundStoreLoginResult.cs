/*
 * Holds a login outcome: a success flag, an optional API key and an optional error message.
 */
namespace NorneRa.App.Services;

public sealed record SoundStoreLoginResult(bool Success, string? ApiKey, string? ErrorMessage);
