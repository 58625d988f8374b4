/*
 * Maps a JSON web reply onto a record, binding each positional property to its snake_case field
 * name.
 */
using System.Text.Json.Serialization;

namespace LorlaTra.Licensing.Client;

/// <summary>
/// Except Ok, every field is nullable, so absent JSON keys come through as null.
/// </summary>
internal sealed record WebLicenseReleaseResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("installation_code")] string? InstallationCode,
    [property: JsonPropertyName("reactivation_available_at_utc")] DateTime? ReactivationAvailableAtUtc,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("error")] string? Error);
