/*
 * Holds a client's local activation record: product, tax identifier, installation and activation
 * codes, and the cached outcome of the last web license check. String properties default to empty
 * rather than null, and the offline grace period defaults to seven days.
 */
using LorlaTra.Licensing;

namespace LorlaTra.Licensing.Client;

internal sealed class LocalLicenseState
{
    public int Version { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;

    /// <summary>
    /// BuyerTaxId has no storage of its own; reading or writing it goes through TaxId, so both
    /// names always show one value.
    /// </summary>
    public string BuyerTaxId
    {
        get => TaxId;
        set => TaxId = value;
    }

    public string InstallationCode { get; set; } = string.Empty;
    public string ActivationCode { get; set; } = string.Empty;
    public DateTime? ActivatedAtUtc { get; set; }
    public DateTime? LastWebCheckAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a missing answer stays distinct from an explicit false.
    /// </summary>
    public bool? LastWebAllowUse { get; set; }
    public string LastWebState { get; set; } = string.Empty;
    public DateOnly? WebExpiresOn { get; set; }
    public DateOnly? WebWarningOn { get; set; }
    public string LastWebMessage { get; set; } = string.Empty;
    public string LastWebEnforcementMode { get; set; } = string.Empty;
    public int WebOfflineGraceDays { get; set; } = 7;
}
