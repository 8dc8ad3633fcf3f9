// Stand-in for the ObmeNo cloud API (sign-in, file upload, print-job status), which can't be had here.
// Only the endpoints that CaldeNor's APIService calls, in the shapes it reads. Sign-in is not rebuilt:
// a device code it issued counts as confirmed by the user. Uploads are kept in the folder of the Store setting.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
var store = Directory.CreateDirectory(builder.Configuration["Store"] ?? Path.Combine(AppContext.BaseDirectory, "Store")).FullName;
var app = builder.Build();

const int expiresIn = 3600;
var deviceCodes = new ConcurrentDictionary<string, bool>();
var accessTokens = new ConcurrentDictionary<string, DateTime>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var uploadRequests = new ConcurrentDictionary<string, (string FileName, string Json)>();
var uploadedFiles = new ConcurrentDictionary<string, string>();

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/";

string Jwt(long exp)
{
    string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
    return Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Part($"{{\"sub\":\"{Guid.NewGuid()}\",\"exp\":{exp}}}") + ".";
}

IResult IssueTokens()
{
    var validTo = DateTime.UtcNow.AddSeconds(expiresIn);
    var exp = new DateTimeOffset(validTo).ToUnixTimeSeconds();
    var accessToken = Jwt(exp);
    var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    accessTokens[accessToken] = validTo;
    refreshTokens[refreshToken] = true;
    return Results.Json(new { AccessToken = accessToken, IdToken = Jwt(exp), RefreshToken = refreshToken, ExpiresIn = expiresIn });
}

app.MapGet("/auth/device/user-code", (HttpRequest request, string? clientId) =>
{
    if (string.IsNullOrEmpty(request.Headers["x-api-key"]) || string.IsNullOrEmpty(clientId))
    {
        return Results.Unauthorized();
    }

    var deviceCode = Guid.NewGuid().ToString("N");
    var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    deviceCodes[deviceCode] = true;
    return Results.Json(new
    {
        DeviceCode = deviceCode,
        Usercode = userCode,
        VerificationUri = BaseUrl(request) + "device",
        VerificationUriComplete = BaseUrl(request) + "device?user_code=" + userCode,
        ExpiresIn = 300,
        interval = 3
    });
});

app.MapPost("/auth/device/code", (DeviceCodeRequest body) =>
    body.deviceCode != null && deviceCodes.ContainsKey(body.deviceCode) ? IssueTokens() : Results.BadRequest());

app.MapPost("/auth/refresh", (RefreshRequest body) =>
    body.RefreshToken != null && refreshTokens.TryRemove(body.RefreshToken, out _) ? IssueTokens() : Results.Unauthorized());

app.MapPost("/file/upload", (HttpRequest request, JsonElement body) =>
{
    var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!accessTokens.TryGetValue(token, out var validTo) || validTo <= DateTime.UtcNow)
    {
        return Results.Unauthorized();
    }

    var fileName = body.TryGetProperty("FileName", out var name) ? name.GetString() ?? "" : "";
    var storedName = Guid.NewGuid() + Path.GetExtension(fileName);
    uploadRequests[storedName] = (fileName, body.GetRawText());
    return Results.Json(BaseUrl(request) + "files/" + storedName);
});

app.MapPut("/files/{name}", async (string name, HttpRequest request) =>
{
    if (!uploadRequests.TryGetValue(name, out var uploadRequest))
    {
        return Results.NotFound();
    }

    await using (var file = File.Create(Path.Combine(store, name)))
    {
        await request.Body.CopyToAsync(file);
    }

    await File.WriteAllTextAsync(Path.Combine(store, name + ".json"), uploadRequest.Json);
    uploadedFiles[Path.GetFileNameWithoutExtension(name)] = uploadRequest.FileName;
    return Results.Ok();
});

app.MapGet("/print-job/status", (string? platformId) =>
{
    if (platformId == null || !uploadedFiles.TryGetValue(platformId, out var fileName))
    {
        return Results.Json(new Dictionary<string, object>());
    }

    return Results.Json(new Dictionary<string, object>
    {
        ["PLATFORM_ID"] = platformId,
        ["PRINT_NAME"] = fileName,
        ["JOB_STATUS"] = "Uploaded",
        ["PERCENT_COMPLETE"] = 0,
        ["TIMESTAMP"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
    });
});

app.Run();

record DeviceCodeRequest(string? deviceCode);

record RefreshRequest(string? RefreshToken);
