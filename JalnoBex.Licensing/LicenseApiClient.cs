/*
 * Calls the licence server to activate or renew a licence for this machine, and returns the signed
 * licence it sends back or a user-facing message. ActivateAsync and RenewAsync trim their inputs
 * into snake_case request bodies and share PostAsync. PostAsync posts JSON with
 * LicenseJson.Options and turns an unset server, an error status, an unsigned body or a network
 * failure into a failed LicenseApiResult. The returned container is not signature-checked here;
 * LicenseValidator.ValidateContainer does that.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using JalnoBex.Domain;

namespace JalnoBex.Licensing
{
    public sealed class LicenseApiClient : IDisposable
    {
        public const string MissingServerMessage = "No hay servidor de licencias configurado. Importa el archivo .lic.";

        private readonly HttpClient _http;
        /// <summary>
        /// True only when the constructor created the client, so Dispose never disposes an
        /// HttpClient that the caller passed in.
        /// </summary>
        private readonly bool _ownsClient;
        private readonly string _baseUrl;

        public LicenseApiClient(string baseUrl, HttpClient? httpClient = null)
        {
            // Null becomes empty, and a trailing slash is removed so that joining with "/" + path
            // gives exactly one separator.
            _baseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');

            if (httpClient is null)
            {
                // A client created here gets a 5-second timeout, so an unreachable server quickly
                // ends in the offline message.
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                _ownsClient = true;
            }
            else
            {
                _http = httpClient;
                _ownsClient = false;
            }
        }

        public Task<LicenseApiResult> ActivateAsync(
            string email,
            string activationCode,
            string hardwareId,
            CancellationToken cancellationToken = default)
        {
            var request = new ActivateLicenseRequest
            {
                Email = email.Trim(),
                ActivationCode = activationCode.Trim(),
                HardwareId = hardwareId.Trim(),
            };
            return PostAsync("v1/licenses/activate", request, cancellationToken);
        }

        public Task<LicenseApiResult> RenewAsync(
            string licenseId,
            string hardwareId,
            string email,
            CancellationToken cancellationToken = default)
        {
            var request = new RenewLicenseRequest
            {
                LicenseId = licenseId.Trim(),
                HardwareId = hardwareId.Trim(),
                Email = email.Trim(),
            };
            return PostAsync("v1/licenses/renew", request, cancellationToken);
        }

        private async Task<LicenseApiResult> PostAsync<T>(
            string path,
            T body,
            CancellationToken cancellationToken)
        {
            // With no base URL nothing is sent, and the result carries MissingServerMessage, which
            // asks the user to import the .lic file.
            if (string.IsNullOrWhiteSpace(_baseUrl))
            {
                return new LicenseApiResult(false, null, MissingServerMessage);
            }

            try
            {
                using var response = await _http.PostAsJsonAsync(
                    _baseUrl + "/" + path,
                    body,
                    LicenseJson.Options,
                    cancellationToken).ConfigureAwait(false);

                // The body is read as text first because it is parsed as a different type for
                // error statuses and for success.
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // The server's own "error" text is shown when it is present; a body that isn't
                    // JSON or lacks that field gives the generic contact message.
                    var error = TryReadError(json);
                    var message = string.IsNullOrWhiteSpace(error?.Error)
                        ? "No se pudo contactar el servidor de licencias."
                        : error.Error;
                    return new LicenseApiResult(false, null, message);
                }

                var signed = System.Text.Json.JsonSerializer.Deserialize<SignedLicenseContainer>(
                    json,
                    LicenseJson.Options);

                // A null body or an empty signature counts as an unreadable licence.
                if (signed is null || string.IsNullOrWhiteSpace(signed.Signature))
                {
                    return new LicenseApiResult(false, null, "El servidor devolvió una licencia ilegible.");
                }

                return new LicenseApiResult(true, signed, string.Empty);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, so slow and unreachable
                // servers both get the offline message, which says the local licence still holds
                // until it expires.
                return new LicenseApiResult(
                    false,
                    null,
                    "Sin conexión. La licencia local sigue vigente si aún no vence.");
            }
        }

        private static LicenseApiError? TryReadError(string json)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<LicenseApiError>(json, LicenseJson.Options);
            }
            catch (System.Text.Json.JsonException)
            {
                // Null lets PostAsync fall back to its generic message.
                return null;
            }
        }

        public void Dispose()
        {
            if (_ownsClient)
            {
                _http.Dispose();
            }
        }
    }

    /// <summary>
    /// The JsonPropertyName attributes give the wire names in snake_case, overriding the
    /// as-declared naming of LicenseJson.Options.
    /// </summary>
    public sealed class ActivateLicenseRequest
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("activation_code")]
        public string ActivationCode { get; set; } = string.Empty;

        [JsonPropertyName("hardware_id")]
        public string HardwareId { get; set; } = string.Empty;
    }

    public sealed class RenewLicenseRequest
    {
        [JsonPropertyName("license_id")]
        public string LicenseId { get; set; } = string.Empty;

        [JsonPropertyName("hardware_id")]
        public string HardwareId { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }

    public sealed class LicenseApiError
    {
        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// When Ok is true, License is always non-null and Error is empty; failures carry a null
    /// License and a message.
    /// </summary>
    public sealed record LicenseApiResult(
        bool Ok,
        SignedLicenseContainer? License,
        string Error);
}
