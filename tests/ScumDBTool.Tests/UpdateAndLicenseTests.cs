using System.Net;
using System.Text;
using System.Text.Json;
using ScumDBTool.Services;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// The update check at start and the licence call, each against a small HTTP server on this
/// machine. The licence stand-in refuses every key.
/// </summary>
public sealed class UpdateAndLicenseTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _base;
    private readonly Dictionary<string, (int Status, string Body)> _answers = new();
    private string _lastRequestBody = "";

    public UpdateAndLicenseTests()
    {
        _base = $"http://127.0.0.1:{TestEnv.FreePort()}";
        _listener.Prefixes.Add(_base + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream))
                _lastRequestBody = await reader.ReadToEndAsync();
            var (status, body) = _answers.TryGetValue(ctx.Request.Url!.AbsolutePath, out var a) ? a : (404, "");
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task Update_check_reports_only_a_newer_version()
    {
        _answers["/newer.json"] = (200, "{\"version\":\"99.0.0\",\"downloadUrl\":\"http://127.0.0.1/setup.exe\"}");
        _answers["/same.json"] = (200, $"{{\"version\":\"{UpdateService.GetCurrentVersion()}\",\"downloadUrl\":\"x\"}}");
        _answers["/older.json"] = (200, "{\"version\":\"0.0.1\",\"downloadUrl\":\"x\"}");
        _answers["/bad.json"] = (200, "not json");
        var svc = new UpdateService();

        var newer = await svc.GetLatestAsync(_base + "/newer.json");
        Assert.Equal("http://127.0.0.1/setup.exe", newer!.downloadUrl);
        Assert.True(UpdateService.IsNewer(newer.version));
        Assert.False(UpdateService.IsNewer((await svc.GetLatestAsync(_base + "/same.json"))!.version));
        Assert.False(UpdateService.IsNewer((await svc.GetLatestAsync(_base + "/older.json"))!.version));
        Assert.Null(await svc.GetLatestAsync(_base + "/bad.json"));
        Assert.Null(await svc.GetLatestAsync(_base + "/missing.json"));
        Assert.False(UpdateService.IsNewer(null));
        Assert.False(UpdateService.IsNewer("neu"));
    }

    [Fact]
    public async Task License_check_posts_its_fields_and_is_refused()
    {
        _answers["/api/license/verify.php"] = (200, "{\"valid\":false,\"message\":\"Lizenz ungültig\"}");
        var svc = new LicenseService();

        var answer = await svc.VerifyAsync(_base + "/", "KEY-123");

        Assert.False(answer.valid);
        Assert.Equal("Lizenz ungültig", answer.message);
        var sent = JsonSerializer.Deserialize<LicenseRequest>(_lastRequestBody)!;
        Assert.Equal("KEY-123", sent.license_key);
        Assert.Equal("ScumDBTool", sent.app_id);
        Assert.Equal(64, sent.fingerprint.Length);
        Assert.False(string.IsNullOrEmpty(sent.version));

        await Assert.ThrowsAsync<HttpRequestException>(() => svc.VerifyAsync(_base + "/elsewhere", "KEY-123"));
    }
}
