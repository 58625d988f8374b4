/*
 * Holds the fixed product identity and the settings from which LicenseManager builds its licensing
 * client.
 */
using LorlaTra.Licensing.Client;

namespace OrganizadorProyectos.Licensing;

internal static class LicenseProduct
{
    public const string Code = "ORGANIZADORPROYECTOS";
    public const string Name = "Organizador de Proyectos";
    public const int LocalLicenseVersion = 1;
    public const string WebBaseUrl = "https://www.licencias-proveedor.example/licencias";

    /// <summary>
    /// Each read builds a new options object from the constants above, with
    /// AllowUseWithoutLocalLicense turned on.
    /// </summary>
    public static LicenseClientOptions ClientOptions => new(
        Code,
        Name,
        LocalLicenseVersion,
        "<LOCAL_LICENSE_SECRET>",
        "Organizador Proyectos",
        "organizador-proyectos.dat")
    {
        WebBaseUrl = WebBaseUrl,
        UserAgentProductName = Code,
        AllowUseWithoutLocalLicense = true
    };
}
