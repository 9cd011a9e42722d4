/*
 * Posts a license check to a server as JSON and reads back a JSON verdict. VerifyAsync fills a
 * LicenseRequest with the key, a fixed app id, the machine hash from DeviceFingerprint and the
 * assembly version, then maps the reply onto LicenseResponse. The lowercase snake_case property
 * names pass through the JSON helpers' camel-case naming unchanged.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ScumDBTool.Services;

public sealed class LicenseService
{
    private readonly HttpClient _http = new HttpClient();

    public async Task<LicenseResponse> VerifyAsync(string baseUrl, string licenseKey)
    {
        var req = new LicenseRequest
        {
            license_key = licenseKey,
            app_id = "ScumDBTool",
            fingerprint = DeviceFingerprint.Get(),
            version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "unknown"
        };

        // Hard-coded endpoint path
        var endpoint = $"{baseUrl.TrimEnd('/')}/api/license/verify.php";

        using var resp = await _http.PostAsJsonAsync(endpoint, req);
        // A non-success status throws HttpRequestException here instead of producing a
        // LicenseResponse.
        resp.EnsureSuccessStatusCode();

        var result = await resp.Content.ReadFromJsonAsync<LicenseResponse>();
        // A body that deserializes to JSON null becomes an invalid response rather than a null
        // return.
        return result ?? new LicenseResponse { valid = false, message = "No response" };
    }
}

public sealed class LicenseRequest
{
    public string license_key { get; set; } = "";
    public string app_id { get; set; } = "";
    public string fingerprint { get; set; } = "";
    public string version { get; set; } = "";
}

public sealed class LicenseResponse
{
    public bool valid { get; set; }
    public string? message { get; set; }

    public string? expires_at { get; set; }
}
