namespace LorlaTra.Licensing.Client;

/// <summary>
/// What a product tells the client about itself: its code and name, the local licence version and
/// secret, and where under the user's local application data the licence file is kept.
/// </summary>
public sealed class LicenseClientOptions(
    string productCode,
    string productName,
    int localLicenseVersion,
    string localLicenseSecret,
    string folderName,
    string licenseFileName)
{
    public string ProductCode { get; } = productCode;
    public string ProductName { get; } = productName;
    public int LocalLicenseVersion { get; } = localLicenseVersion;
    public string LocalLicenseSecret { get; } = localLicenseSecret;
    public string FolderName { get; } = folderName;
    public string LicenseFileName { get; } = licenseFileName;
    public string WebBaseUrl { get; init; } = string.Empty;
    public string UserAgentProductName { get; init; } = string.Empty;
    public bool AllowUseWithoutLocalLicense { get; init; }
}
