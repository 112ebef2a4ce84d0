/*
 * Sends license validate, activate and HWID-migrate requests to the broker as JSON POSTs and turns
 * each reply into a LicenseDecision. All three public operations go through SendAsync. It rejects
 * a malformed key or hwid before any request, stops waiting after 30 seconds and reads at most 8
 * KiB of body. It then maps the reply's status string, or failing that its other fields, to a
 * LicenseStatus. Network errors and timeouts become TemporaryFailure, and bad codes or bodies
 * become IntegrityFailure, but cancellation of the caller's own token propagates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Belnovel.Application.Licensing;

namespace Belnovel.Infrastructure.Licensing;

public sealed class BrokerLicenseClient(HttpClient http) : ILicenseBroker, IDisposable
{
    public static readonly Uri BaseAddress = new("https://api.license-service.example/");
    /// <summary>
    /// Disposing this client also disposes the injected HttpClient.
    /// </summary>
    public void Dispose() => http.Dispose();
    public Task<LicenseDecision> ValidateAsync(string key, string hwid, CancellationToken ct)
        => SendAsync("validate", key, hwid, ct);
    public async Task<LicenseDecision> ActivateAsync(string key, string hwid, CancellationToken ct)
    {
        var r = await SendAsync("activate", key, hwid, ct);
        // A successful activation is followed by a validate call, so the decision carries
        // validate's type, expiry and hwid; any other activation result is returned as is.
        return r.Status == LicenseStatus.Valid ? await ValidateAsync(key, hwid, ct) : r;
    }

    public Task<LicenseDecision> MigrateAsync(
        string key, string previousHwid, string hwid, CancellationToken ct)
        => SendAsync("migrate-hwid", key, hwid, ct, previousHwid);
    private async Task<LicenseDecision> SendAsync(
        string operation, string key, string hwid, CancellationToken ct, string? previousHwid = null)
    {
        if (!LicenseInput.IsKey(key) || !LicenseInput.IsHwid(hwid))
            return new(LicenseStatus.Invalid);
        // Fires on the caller's cancellation or after 30 s; the catch filter below tells the two
        // apart through ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, new Uri(BaseAddress, "api/license/" + operation));
            // For validate and activate, previousHwid is null and is serialized as a JSON null.
            request.Content = JsonContent.Create(new { key, hwid, previousHwid }, options: null);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Only 200 counts as a reply; 429, 503 and 504 become TemporaryFailure, and every
            // other code, including other 2xx codes, becomes IntegrityFailure.
            if (response.StatusCode != HttpStatusCode.OK)
                return new(response.StatusCode is HttpStatusCode.TooManyRequests or
                    HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                    ? LicenseStatus.TemporaryFailure : LicenseStatus.IntegrityFailure);
            // Rejects a declared oversize body early; the read loop enforces the same 8192-byte
            // cap when the length is absent.
            if (response.Content.Headers.ContentLength > 8 * 1024)
                return new(LicenseStatus.IntegrityFailure);
            Reply? body;
            await using (var stream = await response.Content.ReadAsStreamAsync(timeout.Token))
            {
                using var buffer = new MemoryStream();
                byte[] chunk = new byte[2048];
                for (int n; (n = await stream.ReadAsync(chunk, timeout.Token)) > 0;)
                {
                    // Checked before writing: 6144 buffered plus a 2048 read makes exactly 8192
                    // and passes, while one more byte fails.
                    if (buffer.Length + n > 8 * 1024) return new(LicenseStatus.IntegrityFailure);
                    buffer.Write(chunk, 0, n);
                }
                // Web defaults match property names case-insensitively; a literal null body gives
                // a null Reply, which falls through to ParseDeployedReply.
                body = JsonSerializer.Deserialize<Reply>(
                    buffer.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            var parsed = body?.Status switch
            {
                "valid" => LicenseStatus.Valid,
                "unbound" => LicenseStatus.Unbound,
                "invalid" => LicenseStatus.Invalid,
                "already_activated" => LicenseStatus.AlreadyActivated,
                "trial_used" => LicenseStatus.TrialUsed,
                "expired" => LicenseStatus.Expired,
                "revoked" => LicenseStatus.Revoked,
                _ => ParseDeployedReply(body, operation)
            };
            // When the reply has no hwid, a Valid decision echoes the hwid that was sent and any
            // other status carries null.
            return new(parsed, parsed == LicenseStatus.Valid ? body?.Type : body?.Type,
                body?.Expires, body?.Hwid ?? (parsed == LicenseStatus.Valid ? hwid : null));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new(LicenseStatus.TemporaryFailure); }
        catch (HttpRequestException) { return new(LicenseStatus.TemporaryFailure); }
        catch (IOException) { return new(LicenseStatus.TemporaryFailure); }
        catch (JsonException) { return new(LicenseStatus.IntegrityFailure); }
    }

    /// <summary>
    /// activate with Activated true gives Valid, and validate with Valid true and Activated set
    /// gives Valid or Unbound. Otherwise a fixed set of message texts maps to a status, and
    /// anything else is IntegrityFailure. Example: validate with {valid:true, activated:false}
    /// gives Unbound.
    /// </summary>
    private static LicenseStatus ParseDeployedReply(Reply? body, string operation) => operation switch
    {
        "activate" when body?.Activated == true => LicenseStatus.Valid,
        "validate" when body?.Valid == true && body.Activated.HasValue =>
            body.Activated.Value ? LicenseStatus.Valid : LicenseStatus.Unbound,
        _ => body?.Message switch
        {
            "Неверный ключ" => LicenseStatus.Invalid,
            "Ключ истёк" => LicenseStatus.Expired,
            "Ключ уже активирован на другом устройстве" => LicenseStatus.AlreadyActivated,
            "Ключ отозван" => LicenseStatus.Revoked,
            _ => LicenseStatus.IntegrityFailure
        }
    };

    /// <summary>
    /// Every field is nullable, so replies missing any of these fields still deserialize.
    /// </summary>
    private sealed record Reply(string? Status, string? Type, DateTimeOffset? Expires, string? Hwid,
        bool? Valid, bool? Activated, string? Message);
}
