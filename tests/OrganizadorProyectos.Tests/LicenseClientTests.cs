/*
 * Tests the licensing client offline and against the refusing web service of the LicenseWebStub
 * project. CreateClient builds a client for a test product whose web address is localhost port 9.
 * Tests that need a web answer start that service on a free loopback port and set the
 * LicenseClient.WebBaseUrlVariable environment variable to its address. Licence files are written
 * by hand as JSON to see what Load makes of an activation from another machine or with a made-up
 * key.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LorlaTra.Licensing.Client;
using Xunit;

namespace OrganizadorProyectos.Tests;

public sealed class LicenseClientTests
{
    private const string InvalidKeyMessage = "La clave no corresponde.";

    public LicenseClientTests()
    {
        TestEnvironment.UseNewDataFolder();
    }

    private static LicenseClient CreateClient(bool allowUseWithoutLocalLicense = true)
    {
        // AllowUseWithoutLocalLicense decides what CheckWebAccessAsync answers when there is no
        // licence file.
        return new LicenseClient(new LicenseClientOptions("PRUEBAS", "Producto de pruebas", 1, "<LOCAL_LICENSE_SECRET>", "Pruebas", "pruebas.dat")
        {
            WebBaseUrl = "http://localhost:9/licencias",
            UserAgentProductName = "PRUEBAS",
            AllowUseWithoutLocalLicense = allowUseWithoutLocalLicense
        });
    }

    [Fact]
    public void TryActivate_RefusesBlankTaxIdBlankKeyAndWrongKey_AndSavesNothing()
    {
        var client = CreateClient();

        // A blank tax ID or key is refused with a message naming that field. Only a well-formed
        // wrong key gets the message passed in.
        Assert.False(client.TryActivate(" ", "ABCDE-ABCDE-ABCDE-ABCDE", out var blankTaxId, InvalidKeyMessage));
        Assert.Contains("CIF/NIF", blankTaxId);
        Assert.False(client.TryActivate("B12345678", " - ", out var blankKey, InvalidKeyMessage));
        Assert.Contains("clave", blankKey);
        Assert.False(client.TryActivate("B12345678", "ABCDE-ABCDE-ABCDE-ABCDE", out var wrongKey, InvalidKeyMessage));
        Assert.Equal(InvalidKeyMessage, wrongKey);
        // None of the three attempts writes the licence file.
        Assert.False(File.Exists(client.LicensePath));
    }

    [Fact]
    public void Load_OnNewInstallation_IsNotLicensedAndGivesAStableInstallationCode()
    {
        var client = CreateClient();

        var status = client.Load();

        Assert.False(status.IsLicensed);
        Assert.Equal(string.Empty, status.Detail);
        Assert.Equal(client.InstallationCode, status.InstallationCode);
        // A second client gives the same code, so the code is not made fresh for each client.
        Assert.Equal(CreateClient().InstallationCode, status.InstallationCode);
        // Four groups of four uppercase hex digits, joined by hyphens.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", status.InstallationCode);
    }

    [Fact]
    public async Task StoredLicence_OfAnotherInstallationOrWithAForgedKey_IsNotValid()
    {
        var client = CreateClient(allowUseWithoutLocalLicense: false);
        var state = new LocalLicenseState
        {
            Version = 1,
            ProductCode = "PRUEBAS",
            TaxId = "B12345678",
            InstallationCode = "0000-0000-0000-0000",
            ActivationCode = "ABCDE-ABCDE-ABCDE-ABCDE",
            ActivatedAtUtc = DateTime.UtcNow
        };
        // A file whose installation code is not this machine's is rejected as belonging to another
        // computer.
        Save(client, state);
        Assert.Contains("otro equipo", client.Load().Detail);

        // With the right installation code, the made-up key is the only fault left: Load still
        // reads the tax ID but rejects the stored key.
        state.InstallationCode = client.InstallationCode;
        Save(client, state);
        var forged = client.Load();
        Assert.False(forged.IsLicensed);
        Assert.Equal("B12345678", forged.TaxId);
        Assert.Contains("clave guardada", forged.Detail);
        // This client does not allow use without a licence, so a rejected stored licence also bars
        // use.
        Assert.False((await client.CheckWebAccessAsync()).AllowUse);

        client.ClearLocalActivation();
        // After clearing, a fresh Load finds no activation code.
        Assert.Equal(string.Empty, client.Load().ActivationCode);
    }

    [Fact]
    public async Task ActivateOnline_RefusedByTheStandIn_SaysWhatItWasSent()
    {
        var client = CreateClient();
        using var web = StartStandIn();

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.ActivateOnlineAsync("b-1234567 8", client.InstallationCode, "EQUIPO"));

        Assert.Contains("PRUEBAS", refusal.Message);
        Assert.Contains("B12345678", refusal.Message);
        // A refused activation leaves no licence file.
        Assert.False(File.Exists(client.LicensePath));
    }

    [Fact]
    public async Task CheckWebAccess_WithoutLocalLicence_FollowsAllowUseWithoutLocalLicense()
    {
        Assert.True((await CreateClient(allowUseWithoutLocalLicense: true).CheckWebAccessAsync()).AllowUse);
        Assert.False((await CreateClient(allowUseWithoutLocalLicense: false).CheckWebAccessAsync()).AllowUse);
    }

    [Fact]
    public async Task ReleaseCurrentSeat_WithoutLocalLicence_IsRefused()
    {
        using var web = StartStandIn();

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateClient().ReleaseCurrentSeatAsync());

        // The expected text is the client's own refusal, not the one the service writes.
        Assert.Contains("No hay una licencia activa", refusal.Message);
    }

    private static void Save(LicenseClient client, LocalLicenseState state)
    {
        Directory.CreateDirectory(client.LicenseDirectory);
        File.WriteAllText(client.LicensePath, JsonSerializer.Serialize(state));
    }

    /// <summary>
    /// Starts the licence web stand-in on a free loopback port and points the client at it.
    /// </summary>
    private static HttpListener StartStandIn()
    {
        // Binding port 0 lets the system choose a free port, which is read and then released so
        // the HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = "http://127.0.0.1:" + port + "/licencias/";
        // The variable is process-wide and is not cleared here, so it stays set for clients
        // created after this test.
        Environment.SetEnvironmentVariable(LicenseClient.WebBaseUrlVariable, baseUrl);
        // The caller's using stops this listener when the test ends.
        return LicenseWebStub.Program.Start(baseUrl);
    }
}
