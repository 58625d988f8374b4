/*
 * Stores one product's licence per computer and decides whether it may be used. An installation
 * code is hashed from the product code and the machine name. An activation key is valid when it
 * equals the first 20 hex characters of an HMAC over the product code, the normalised tax id and
 * that code, so TryActivate and every later read through FindProblem check it without the network.
 * ActivateOnlineAsync, CheckWebAccessAsync and ReleaseCurrentSeatAsync send JSON through
 * PostAsync. A web check writes its answer into the stored state, and OfflineDecision uses that
 * answer when the web cannot be reached; a successful release clears the local activation.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorlaTra.Licensing.Client;

/// <summary>
/// Keeps one product's licence in a JSON file under the user's local application data, checks its
/// activation key locally and asks the licence web. LICENSE_WEB_BASE_URL, when set, replaces the
/// options' WebBaseUrl.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// PostAsync reads this variable on every request, so changing it affects requests from an
    /// existing client.
    /// </summary>
    public const string WebBaseUrlVariable = "LICENSE_WEB_BASE_URL";
    private static readonly JsonSerializerOptions StateJsonOptions = new() { WriteIndented = true };
    private readonly LicenseClientOptions _options;
    private readonly HttpClient _http;

    public LicenseClient(LicenseClientOptions options)
    {
        _options = options;
        // SHA-256 gives 64 uppercase hex characters, and the first 16 are kept and grouped by 4,
        // giving a code shaped like XXXX-XXXX-XXXX-XXXX. If the machine name changes, the code
        // changes and FindProblem rejects the stored licence.
        using (var sha256 = SHA256.Create())
        {
            // The same computer and product give the same code on every run.
            InstallationCode = Group(Hex(sha256.ComputeHash(Encoding.UTF8.GetBytes(options.ProductCode + "|" + Environment.MachineName))).Substring(0, 16), 4);
        }

        // When the 20-second timeout expires, HttpClient throws TaskCanceledException, which
        // CheckWebAccessAsync treats as being offline.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgentProductName + "/" + ClientVersion);
    }

    /// <summary>
    /// Recomputed on each access from the user's local application data folder and the product's
    /// folder name.
    /// </summary>
    public string LicenseDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _options.FolderName);
    public string LicensePath => Path.Combine(LicenseDirectory, _options.LicenseFileName);
    public string InstallationCode { get; }

    /// <summary>
    /// Uses the entry assembly's version, else this library's, else "0"; the check and release
    /// requests send it to the web.
    /// </summary>
    private static string ClientVersion => (Assembly.GetEntryAssembly() ?? typeof(LicenseClient).Assembly).GetName().Version?.ToString() ?? "0";

    public LicenseStatus Load()
    {
        var state = ReadState();
        if (state is null)
        {
            // A missing or unparsable file gives not-licensed with empty tax id, key and detail,
            // but still reports this computer's installation code.
            return new LicenseStatus(false, string.Empty, InstallationCode, string.Empty, string.Empty);
        }

        var problem = FindProblem(state);
        // An empty problem (no key stored) is not null, so IsLicensed is false and Detail stays
        // empty instead of describing the last web answer.
        return new LicenseStatus(problem is null, state.TaxId, InstallationCode, state.ActivationCode, problem ?? DescribeWebAnswer(state));
    }

    public bool TryActivate(string taxId, string activationCode, out string message, string invalidKeyMessage)
    {
        // Keeps only letters and digits in upper case, so "ab-12 3" becomes "AB123"; this is the
        // form both stored and hashed.
        taxId = Normalize(taxId);
        if (taxId.Length == 0)
        {
            message = "Indique el CIF/NIF del titular.";
            return false;
        }

        if (Normalize(activationCode).Length == 0)
        {
            message = "Indique la clave de activacion.";
            return false;
        }

        // The key must match this computer's installation code, so a key made for another machine
        // is refused here.
        if (!KeyMatches(taxId, activationCode))
        {
            message = invalidKeyMessage;
            return false;
        }

        // A fresh state replaces the whole file, so earlier web-check fields are dropped and the
        // offline grace counts from ActivatedAtUtc until the next web check.
        WriteState(new LocalLicenseState
        {
            Version = _options.LocalLicenseVersion,
            ProductCode = _options.ProductCode,
            TaxId = taxId,
            InstallationCode = InstallationCode,
            ActivationCode = activationCode.Trim().ToUpperInvariant(),
            ActivatedAtUtc = DateTime.UtcNow
        });
        message = "Licencia de " + _options.ProductName + " activada para " + taxId + ".";
        return true;
    }

    public void ClearLocalActivation()
    {
        var state = ReadState();
        if (state is null)
        {
            return;
        }

        // Tax id and web fields stay; with a blank key, FindProblem returns an empty problem, so
        // Load reports not licensed.
        state.ActivationCode = string.Empty;
        state.ActivatedAtUtc = null;
        WriteState(state);
    }

    public async Task<OnlineActivationResponse> ActivateOnlineAsync(string taxId, string installationCode, string? additionalText, CancellationToken cancellationToken = default)
    {
        // Local state is neither read nor written, and the installation code comes from the caller
        // rather than from this computer.
        var request = new OnlineActivationRequest(_options.ProductCode, Normalize(taxId), installationCode, additionalText);
        var response = await PostAsync<OnlineActivationRequest, OnlineActivationResponse>("activate", request, cancellationToken).ConfigureAwait(false);
        // A response with Ok false becomes an exception whose text prefers the web's error over
        // its message.
        return response.Ok ? response : throw new InvalidOperationException(Refusal(response.Error, response.Message));
    }

    public async Task<WebLicenseDecision> CheckWebAccessAsync(CancellationToken cancellationToken = default)
    {
        // Only a state that passes FindProblem is sent, so a key that fails locally never reaches
        // the web.
        var state = ReadLicensedState();
        if (state is null)
        {
            // No request is sent without a valid local licence; the product decides alone.
            return new WebLicenseDecision(
                _options.AllowUseWithoutLocalLicense,
                _options.AllowUseWithoutLocalLicense ? "Sin licencia local." : "No hay una licencia valida de " + _options.ProductName + " en este equipo.");
        }

        // The catch covers unreachable hosts, the client timeout, and bodies PostAsync could not
        // read (rethrown as HttpRequestException). A cancellation requested through the caller's
        // token is not caught and propagates.
        WebLicenseCheckResponse response;
        try
        {
            var request = new WebLicenseCheckRequest(_options.ProductCode, state.TaxId, InstallationCode, state.ActivationCode, ClientVersion);
            response = await PostAsync<WebLicenseCheckRequest, WebLicenseCheckResponse>("check", request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return OfflineDecision(state);
        }

        // A refusal is stored too, so LastWebAllowUse false makes the next OfflineDecision refuse
        // even within the grace days.
        state.LastWebCheckAtUtc = DateTime.UtcNow;
        state.LastWebAllowUse = response.AllowUse;
        state.LastWebState = response.State ?? string.Empty;
        state.WebExpiresOn = response.ExpiresOn;
        state.WebWarningOn = response.WarningOn;
        // Unlike Refusal, this prefers the message over the error text.
        state.LastWebMessage = response.Message ?? response.Error ?? string.Empty;
        state.LastWebEnforcementMode = response.EnforcementMode ?? string.Empty;
        state.WebOfflineGraceDays = response.OfflineGraceDays;
        WriteState(state);
        return new WebLicenseDecision(
            response.AllowUse,
            response.AllowUse ? response.Message ?? "Licencia comprobada en la WEB." : Refusal(response.Error, response.Message));
    }

    public async Task<string> ReleaseCurrentSeatAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the check, releasing needs a valid local licence and throws instead of deciding.
        var state = ReadLicensedState()
            ?? throw new InvalidOperationException("No hay una licencia activa de " + _options.ProductName + " en este equipo.");

        var request = new WebLicenseReleaseRequest(_options.ProductCode, state.TaxId, InstallationCode, state.ActivationCode, ClientVersion);
        var response = await PostAsync<WebLicenseReleaseRequest, WebLicenseReleaseResponse>("release", request, cancellationToken).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new InvalidOperationException(Refusal(response.Error, response.Message));
        }

        // The local key is cleared only after the web accepts the release; a refusal throws above
        // and leaves it in place.
        ClearLocalActivation();
        // Falls back to a time built from ReactivationAvailableAtUtc, shown in local time with the
        // current culture's short date and time.
        return response.Message
            ?? (response.ReactivationAvailableAtUtc is { } availableAt
                ? "Licencia bloqueada. Podra reactivarse a partir del " + availableAt.ToLocalTime().ToString("g") + "."
                : "Licencia bloqueada.");
    }

    /// <summary>
    /// Null when the stored licence is valid here; otherwise why not (empty when it was never
    /// activated or its activation was cleared).
    /// </summary>
    private string? FindProblem(LocalLicenseState state)
    {
        // The checks run in this order: product and licence version first, then the computer, then
        // a blank key, and only then the HMAC.
        if (state.ProductCode != _options.ProductCode || state.Version != _options.LocalLicenseVersion)
        {
            return "La licencia guardada no es de esta version de " + _options.ProductName + ".";
        }

        if (state.InstallationCode != InstallationCode)
        {
            return "La licencia guardada pertenece a otro equipo.";
        }

        if (string.IsNullOrWhiteSpace(state.ActivationCode))
        {
            return string.Empty;
        }

        // Recomputes the key from the stored tax id and the current installation code, so editing
        // the file or copying it to another machine fails here.
        return KeyMatches(state.TaxId, state.ActivationCode) ? null : "La clave guardada no corresponde al CIF/NIF o a este equipo.";
    }

    private static string DescribeWebAnswer(LocalLicenseState state)
    {
        // Describes the last check only when one was recorded.
        if (state.LastWebCheckAtUtc is not { } checkedAt)
        {
            return "Sin comprobacion en la WEB todavia.";
        }

        var parts = new[]
        {
            "Ultima comprobacion en la WEB: " + checkedAt.ToLocalTime().ToString("g") + ".",
            state.LastWebState,
            state.LastWebMessage,
            state.WebExpiresOn is { } expiresOn ? "Caduca el " + expiresOn + "." : string.Empty
        };
        // Blank state or message strings are left out, so only the parts present are joined by
        // single spaces.
        return string.Join(" ", parts.Where(static part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Without the web, use goes on only while the last answer did not refuse it and the last check
    /// (else the activation) is within the grace days.
    /// </summary>
    private static WebLicenseDecision OfflineDecision(LocalLicenseState state)
    {
        // Grace counts from the last web check, else from the activation. Example: last check 3
        // days ago with 7 grace days gives a deadline 4 days ahead, and use is allowed; with 0
        // days the deadline is the check time itself, already past. With neither time, the
        // deadline is null.
        var deadline = (state.LastWebCheckAtUtc ?? state.ActivatedAtUtc)?.AddDays(state.WebOfflineGraceDays);
        // A null LastWebAllowUse (never checked) counts as allowed, while a null deadline compares
        // false and refuses.
        return state.LastWebAllowUse != false && deadline >= DateTime.UtcNow
            ? new WebLicenseDecision(true, "Sin conexion con la WEB de licencias; uso permitido hasta el " + deadline.Value.ToLocalTime().ToString("g") + ".")
            : new WebLicenseDecision(false, "Sin conexion con la WEB de licencias y sin un permiso de uso reciente.");
    }

    private bool KeyMatches(string taxId, string activationCode)
    {
        // The product's local secret is the HMAC key, so keys made with one secret fail under
        // another.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_options.LocalLicenseSecret));
        // The hashed text is product code, normalised tax id and the dashed installation code
        // joined by "|". The expected key is the first 20 uppercase hex characters (10 bytes).
        var expected = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(_options.ProductCode + "|" + Normalize(taxId) + "|" + InstallationCode))).Substring(0, 20);
        // Normalising the typed key makes dashes, spaces and letter case irrelevant to the match.
        return Normalize(activationCode) == expected;
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken)
    {
        var baseUrl = Environment.GetEnvironmentVariable(WebBaseUrlVariable);
        // Trailing slashes are trimmed so that a base ending in "/" and the path join with exactly
        // one slash.
        var url = (string.IsNullOrWhiteSpace(baseUrl) ? _options.WebBaseUrl : baseUrl!).TrimEnd('/') + "/" + path;
        // PostAsJsonAsync and ReadFromJsonAsync use the web JSON defaults: camelCase names on
        // write and case-insensitive names on read.
        using var response = await _http.PostAsJsonAsync(url, request, cancellationToken).ConfigureAwait(false);
        try
        {
            // A refusal may come with an error status; its JSON body still says why.
            return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken: cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException("Respuesta vacia.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // An error status surfaces here as its own HttpRequestException. A success status with
            // an unreadable body reaches the wrapper below, and both are treated as offline by the
            // check.
            response.EnsureSuccessStatusCode();
            throw new HttpRequestException("La WEB de licencias dio una respuesta no valida.", ex);
        }
    }

    private LocalLicenseState? ReadState()
    {
        if (!File.Exists(LicensePath))
        {
            return null;
        }

        try
        {
            // A file containing JSON null also yields null, the same as no file.
            return JsonSerializer.Deserialize<LocalLicenseState>(File.ReadAllText(LicensePath));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The stored state when it holds a valid licence for this product and computer, else null.
    /// </summary>
    private LocalLicenseState? ReadLicensedState()
    {
        var state = ReadState();
        // Any problem, including the empty one for a cleared key, gives null.
        return state is not null && FindProblem(state) is null ? state : null;
    }

    private void WriteState(LocalLicenseState state)
    {
        // Creates the folder on first write; when it already exists, this does nothing.
        Directory.CreateDirectory(LicenseDirectory);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(state, StateJsonOptions));
    }

    private static string Refusal(string? error, string? message)
    {
        // The web's error text wins over its message, and a default is used when both are null.
        return error ?? message ?? "La WEB de licencias rechazo la solicitud.";
    }

    private static string Normalize(string? text)
    {
        // char.IsLetterOrDigit also keeps non-ASCII letters, which ToUpperInvariant upper-cases.
        return new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    private static string Hex(byte[] bytes)
    {
        // Each byte becomes two uppercase hex digits with the dashes removed, so bytes AB and 01
        // give "AB01".
        return BitConverter.ToString(bytes).Replace("-", string.Empty);
    }

    private static string Group(string text, int size)
    {
        // Makes Length / size groups and drops any remainder; the 16-character installation hash
        // gives exactly 4 groups of 4.
        return string.Join("-", Enumerable.Range(0, text.Length / size).Select(index => text.Substring(index * size, size)));
    }
}
