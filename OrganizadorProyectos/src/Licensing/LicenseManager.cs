/*
 * Gives the rest of the program static access to one shared licensing client built from the
 * LicenseProduct settings. Most members only forward to that client. The only state it adds is
 * LastWebDecision, which CheckWebAccessAsync records, and HasActiveLicense combines it with the
 * stored license.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorlaTra.Licensing.Client;

namespace OrganizadorProyectos.Licensing;

internal static class LicenseManager
{
    /// <summary>
    /// Created once, on first use of the class, and shared by every caller.
    /// </summary>
    private static readonly LicenseClient Client = new(LicenseProduct.ClientOptions);

    public static string ProductCode => LicenseProduct.Code;
    public static string ProductName => LicenseProduct.Name;
    public static string InstallationCode => Client.InstallationCode;
    public static string LicenseDirectory => Client.LicenseDirectory;
    public static string LicensePath => Client.LicensePath;
    /// <summary>
    /// Stays null until CheckWebAccessAsync has run in this process.
    /// </summary>
    public static WebLicenseDecision? LastWebDecision { get; private set; }

    public static LicenseStatus Load()
    {
        return Client.Load();
    }

    public static bool HasActiveLicense()
    {
        // A stored license with no web check yet counts as active, because a null decision becomes
        // true. A stored license whose last check was refused counts as inactive.
        return Load().IsLicensed && (LastWebDecision?.AllowUse ?? true);
    }

    public static bool TryActivate(string taxId, string activationCode, out string message)
    {
        return Client.TryActivate(taxId, activationCode, out message, "La clave no corresponde a Organizador de Proyectos, al CIF/NIF o a este equipo.");
    }

    public static void ClearLocalActivation()
    {
        Client.ClearLocalActivation();
    }

    public static async Task<OnlineActivationResponse> ActivateOnlineAsync(string taxId, string installationCode, CancellationToken cancellationToken = default)
    {
        // Sends the local machine name along with the tax ID and installation code.
        return await Client.ActivateOnlineAsync(taxId, installationCode, Environment.MachineName, cancellationToken);
    }

    public static async Task<WebLicenseDecision> CheckWebAccessAsync(CancellationToken cancellationToken = default)
    {
        var decision = await Client.CheckWebAccessAsync(cancellationToken);
        // Every result is stored, whether it allows use or not, so HasActiveLicense reflects the
        // latest check.
        LastWebDecision = decision;
        return decision;
    }

    public static async Task<string> ReleaseCurrentSeatAsync(CancellationToken cancellationToken = default)
    {
        return await Client.ReleaseCurrentSeatAsync(cancellationToken);
    }
}
