namespace LorlaTra.Licensing.Client;

/// <summary>
/// The stored licence as Load reads it. InstallationCode is always this computer's, even when no
/// licence is stored; Detail tells the last web answer or why the stored licence is not valid.
/// </summary>
public sealed record LicenseStatus(
    bool IsLicensed,
    string TaxId,
    string InstallationCode,
    string ActivationCode,
    string Detail);

/// <summary>
/// Whether the program may be used after a web check, and the message that explains it.
/// </summary>
public sealed record WebLicenseDecision(bool AllowUse, string Message);
