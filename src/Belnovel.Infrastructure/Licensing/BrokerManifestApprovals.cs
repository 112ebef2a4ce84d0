/*
 * Reads and saves a game's manifest approval and its relaxed flag through the broker, identifying
 * each call with the stored license key and this machine's hardware id. Send posts the JSON and
 * turns HTTP and network failures into GamePolicyException with user-facing text. It also requires
 * a true success flag and returns a detached copy of the reply root. ReadAsync then checks the
 * approval's app id and hash format before building the state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belnovel.Application;
using Belnovel.Application.Licensing;
using Belnovel.Domain;

namespace Belnovel.Infrastructure.Licensing;

public sealed class BrokerManifestApprovals(
    HttpClient http,
    ILicenseStore licenses,
    IHardwareIdProvider hardware) : IManifestApprovalService
{
    /// <summary>
    /// relaxed and expectedRelaxed are sent as JSON nulls except by SetRelaxedAsync; a 409 reply is
    /// reported as the permission having changed.
    /// </summary>
    async Task<JsonElement> Send(string operation, SteamAppId appId,
        ManifestApproval? approval, ManifestApproval? expected, CancellationToken ct,
        bool? relaxed = null, bool? expectedRelaxed = null)
    {
        try
        {
            // With no stored license, the call fails before any request is made.
            var saved = await licenses.ReadAsync(ct)
                ?? throw new GamePolicyException("Требуется активация.");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(BrokerLicenseClient.BaseAddress, "api/games/" + operation));
            request.Content = JsonContent.Create(
                new { key = saved.Key, hwid = await hardware.GetAsync(ct),
                    appId = appId.Value, approval, expected,
                    relaxed, expectedRelaxed }, options: null);
            // There is no local timeout: an OperationCanceledException not caused by ct, such as
            // one from HttpClient.Timeout, becomes the "no reply in time" error.
            using var response = await http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.Conflict)
                throw new GamePolicyException("Разрешение изменилось. Откройте карточку заново.");
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                throw new GamePolicyException("Нет прав администратора или лицензия недействительна.");
            if (!response.IsSuccessStatusCode)
                throw new GamePolicyException("Не удалось получить разрешение поддержки. Проверки остаются включены.");
            // The whole body is buffered before the 8192-byte limit is applied.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            if (bytes.Length > 8192) throw new GamePolicyException("Некорректный ответ сервера.");
            using var reply = JsonDocument.Parse(bytes);
            // A missing or non-boolean success property throws from GetProperty or GetBoolean
            // rather than as GamePolicyException.
            if (!reply.RootElement.GetProperty("success").GetBoolean())
                throw new GamePolicyException("Операция не выполнена.");
            // Clone keeps the element usable after the JsonDocument is disposed on return.
            return reply.RootElement.Clone();
        }
        catch (HttpRequestException)
        { throw new GamePolicyException("Ошибка подключения к серверу разрешений."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new GamePolicyException("Сервер не ответил вовремя."); }
    }

    static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    public async Task<ManifestApprovalState> ReadAsync(SteamAppId appId, CancellationToken ct)
    {
        var root = await Send("manifest-policy", appId, null, null, ct);
        // A JSON null approval means no approval and skips the checks below.
        var approval = JsonSerializer.Deserialize<ManifestApproval?>(
            root.GetProperty("approval"), Json);
        if (approval is not null &&
            (approval.AppId != appId.Value || !Hash(approval.LuaSha256) || !Hash(approval.ZipSha256)))
            throw new GamePolicyException("Некорректное разрешение сервера.");
        // admin must be present; relaxed is optional and counts only when it is literally true.
        return new(root.GetProperty("admin").GetBoolean(), approval)
        { Relaxed = root.TryGetProperty("relaxed", out var relaxedValue) &&
            relaxedValue.ValueKind == JsonValueKind.True };
    }

    public async Task SetRelaxedAsync(
        SteamAppId appId, bool relaxed, bool expected, CancellationToken ct)
        => await Send("manifest-mode-save", appId, null, null, ct, relaxed, expected);

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; for example, a single uppercase "A" fails.
    /// </summary>
    static bool Hash(string? s) => s?.Length == 64 &&
        s.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c));

    public async Task SaveAsync(
        SteamAppId appId, ManifestApproval? approval, ManifestApproval? expected, CancellationToken ct)
        => await Send("manifest-policy-save", appId, approval, expected, ct);
}
