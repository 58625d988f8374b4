/*
 * Declares the JSON bodies for activating a licence online and for checking and releasing a web
 * licence, as immutable records whose properties System.Text.Json maps to snake_case member names
 * through JsonPropertyName. Only the activation response is public; the request records and the
 * check response are internal to the assembly.
 */
using System.Text.Json.Serialization;

namespace LorlaTra.Licensing.Client;

/// <summary>
/// If the JSON has no ok member, Ok deserializes as false and any missing string becomes null.
/// </summary>
public sealed record OnlineActivationResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("activation_code")] string? ActivationCode,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("error")] string? Error);

/// <summary>
/// TaxId and InstallationCode are non-nullable, while the product code and the free text may be
/// null.
/// </summary>
internal sealed record OnlineActivationRequest(
    [property: JsonPropertyName("product_code")] string? ProductCode,
    [property: JsonPropertyName("tax_id")] string TaxId,
    [property: JsonPropertyName("installation_code")] string InstallationCode,
    [property: JsonPropertyName("additional_text")] string? AdditionalText);

internal sealed record WebLicenseCheckRequest(
    [property: JsonPropertyName("product_code")] string? ProductCode,
    [property: JsonPropertyName("tax_id")] string TaxId,
    [property: JsonPropertyName("installation_code")] string InstallationCode,
    [property: JsonPropertyName("activation_code")] string ActivationCode,
    [property: JsonPropertyName("client_version")] string? ClientVersion);

/// <summary>
/// Has the same five members as the check request, so both serialize to bodies of the same shape.
/// </summary>
internal sealed record WebLicenseReleaseRequest(
    [property: JsonPropertyName("product_code")] string? ProductCode,
    [property: JsonPropertyName("tax_id")] string TaxId,
    [property: JsonPropertyName("installation_code")] string InstallationCode,
    [property: JsonPropertyName("activation_code")] string ActivationCode,
    [property: JsonPropertyName("client_version")] string? ClientVersion);

/// <summary>
/// OfflineGraceDays is a plain int, so a response without it reads as zero days, while the dates
/// and DaysRemaining stay null when absent.
/// </summary>
internal sealed record WebLicenseCheckResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("operative")] bool Operative,
    [property: JsonPropertyName("allow_use")] bool AllowUse,
    [property: JsonPropertyName("enforcement_mode")] string? EnforcementMode,
    [property: JsonPropertyName("expires_on")] DateOnly? ExpiresOn,
    [property: JsonPropertyName("warning_on")] DateOnly? WarningOn,
    [property: JsonPropertyName("days_remaining")] int? DaysRemaining,
    [property: JsonPropertyName("offline_grace_days")] int OfflineGraceDays,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("error")] string? Error);
