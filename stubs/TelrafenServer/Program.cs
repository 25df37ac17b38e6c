// Stand-in for the Telrafen cloud service, which can't be had here. It serves one account of one
// organisation from memory, with only the routes that DralaVik's ApiClient and TrayApp call, in
// their shapes. Start it with
//   dotnet run --project stubs/TelrafenServer -- --urls http://127.0.0.1:5080
// and the options --api-key, --email, --full-name, --org-id, --org-name and --quota-bytes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Serves a folder and file tree from memory over HTTP, so everything is lost when the process
// stops. A middleware turns away every /api request except the token exchange unless its
// Authorization header carries, after "Bearer ", either the API key or a token issued earlier.
// Sign-in takes two steps: /desktop-login stores a one-time code for the given challenge, and the
// token route accepts that code once, when the lowercase hex SHA-256 of the verifier equals the
// challenge. Nodes, codes and tokens are shared by all requests and are read or changed only under
// one lock.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var apiKey = config["api-key"] ?? "telrafen-dev-api-key";
var email = config["email"] ?? "user@example.com";
var fullName = config["full-name"] ?? "Test User";
var orgId = config["org-id"] ?? "org-1";
var orgName = config["org-name"] ?? "Example Org";
var quotaBytes = long.Parse(config["quota-bytes"] ?? "10737418240");

var gate = new object();
var nodes = new Dictionary<string, Node>();
var codes = new Dictionary<string, LoginCode>();
var tokens = new HashSet<string>();

static string NewId() => Guid.NewGuid().ToString("N");
static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
bool IsFolder(string? id) => id == null || (nodes.TryGetValue(id, out var n) && n.IsFolder);

// Every /api call but the token exchange needs an issued token or the API key.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/auth/desktop/token"))
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : "";
        bool known;
        lock (gate) known = token.Length > 0 && (token == apiKey || tokens.Contains(token));
        if (!known)
        {
            await Error(401, "認証に失敗しました。API キーまたはログインを確認してください。").ExecuteAsync(ctx);
            return;
        }
    }
    await next();
});

// Sign-in stand-in (no password): a one-time code bound to the app's challenge.
app.MapGet("/desktop-login", (string? challenge) =>
{
    if (string.IsNullOrEmpty(challenge)) return Error(400, "challenge がありません");
    var code = NewId();
    lock (gate) codes[code] = new LoginCode(challenge);
    var link = "dralavik://auth?code=" + code;
    return Results.Content("<!doctype html><meta charset=\"utf-8\"><title>Telrafen</title>"
        + "<p>" + email + " としてログインしています。</p>"
        + "<p><a id=\"connect\" href=\"" + link + "\">この PC を接続する</a></p>"
        + "<p>アプリに貼り付けるコード: <code id=\"code\">" + code + "</code></p>", "text/html; charset=utf-8");
});

app.MapPost("/api/auth/desktop/token", (TokenRequest body) =>
{
    lock (gate)
    {
        if (body.code == null || body.verifier == null || !codes.TryGetValue(body.code, out var login) || login.Used)
            return Error(400, "接続コードが無効です");
        if (Node.Sha256Hex(Encoding.UTF8.GetBytes(body.verifier)) != login.Challenge)
            return Error(400, "接続コードを確認できませんでした");
        login.Used = true;
        var token = NewId() + NewId();
        tokens.Add(token);
        return Results.Json(new { token, user = new { email }, org = new { id = orgId, name = orgName } });
    }
});

app.MapGet("/api/user/me", () =>
{
    long used;
    lock (gate) used = nodes.Values.Where(n => !n.IsFolder).Sum(n => (long)n.Data.Length);
    return Results.Json(new { user = new { email, fullName, orgId, orgName, quotaBytes, usedBytes = used } });
});

app.MapGet("/api/folders", (string? parent) =>
{
    if (string.IsNullOrEmpty(parent)) parent = null;
    lock (gate)
    {
        if (!IsFolder(parent)) return Error(404, "フォルダが見つかりません");
        var children = nodes.Values.Where(n => n.ParentId == parent).OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
        return Results.Json(new
        {
            folders = children.Where(n => n.IsFolder).Select(n => new { id = n.Id, name = n.Name, parent_id = n.ParentId }),
            files = children.Where(n => !n.IsFolder).Select(n => new
            {
                id = n.Id, name = n.Name, parent_id = n.ParentId, size_bytes = (long)n.Data.Length,
                sha256 = n.Sha256, updated_at = n.UpdatedAt.ToString("o"),
            }),
        });
    }
});

app.MapPost("/api/folders", (FolderRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.name)) return Error(400, "名前がありません");
    lock (gate)
    {
        if (!IsFolder(body.parentId)) return Error(404, "フォルダが見つかりません");
        var folder = new Node { Id = NewId(), Name = body.name, ParentId = body.parentId, IsFolder = true };
        nodes[folder.Id] = folder;
        return Results.Json(new { id = folder.Id });
    }
});

app.MapMethods("/api/folders/{id}", new[] { "PATCH" }, (string id, FolderRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.name)) return Error(400, "名前がありません");
    lock (gate)
    {
        if (!nodes.TryGetValue(id, out var folder) || !folder.IsFolder) return Error(404, "フォルダが見つかりません");
        folder.Name = body.name;
        return Results.Json(new { id });
    }
});

app.MapDelete("/api/folders/{id}", (string id) =>
{
    lock (gate)
    {
        if (!nodes.TryGetValue(id, out var folder) || !folder.IsFolder) return Error(404, "フォルダが見つかりません");
        var doomed = new List<string> { id };
        for (int i = 0; i < doomed.Count; i++)
            doomed.AddRange(nodes.Values.Where(n => n.ParentId == doomed[i]).Select(n => n.Id));
        foreach (var d in doomed) nodes.Remove(d);
        return Results.Json(new { id });
    }
});

app.MapPost("/api/files", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var upload = form.Files["file"];
    if (upload == null || string.IsNullOrEmpty(upload.FileName)) return Error(400, "ファイルがありません");
    string? parent = form["parent"].ToString();
    if (string.IsNullOrEmpty(parent)) parent = null;
    var data = await ReadAllAsync(upload);
    lock (gate)
    {
        if (!IsFolder(parent)) return Error(404, "フォルダが見つかりません");
        var file = new Node { Id = NewId(), Name = upload.FileName, ParentId = parent };
        file.SetData(data);
        nodes[file.Id] = file;
        return Results.Json(new { id = file.Id });
    }
});

app.MapPost("/api/files/{id}/versions", async (string id, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var upload = form.Files["file"];
    if (upload == null) return Error(400, "ファイルがありません");
    var data = await ReadAllAsync(upload);
    lock (gate)
    {
        if (!nodes.TryGetValue(id, out var file) || file.IsFolder) return Error(404, "ファイルが見つかりません");
        file.SetData(data);
        return Results.Json(new { id });
    }
});

app.MapGet("/api/files/{id}", (string id) =>
{
    lock (gate)
    {
        if (!nodes.TryGetValue(id, out var file) || file.IsFolder) return Error(404, "ファイルが見つかりません");
        return Results.Bytes(file.Data, "application/octet-stream");
    }
});

// {name?, parentId?}: a parentId that is present and null moves the file to the root.
app.MapMethods("/api/files/{id}", new[] { "PATCH" }, (string id, JsonElement body) =>
{
    lock (gate)
    {
        if (!nodes.TryGetValue(id, out var file) || file.IsFolder) return Error(404, "ファイルが見つかりません");
        string? name = file.Name, parent = file.ParentId;
        if (body.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) name = n.GetString();
        if (body.TryGetProperty("parentId", out var p)) parent = p.ValueKind == JsonValueKind.Null ? null : p.GetString();
        if (string.IsNullOrWhiteSpace(name)) return Error(400, "名前がありません");
        if (!IsFolder(parent)) return Error(404, "フォルダが見つかりません");
        file.Name = name;
        file.ParentId = parent;
        file.UpdatedAt = DateTime.UtcNow;
        return Results.Json(new { id });
    }
});

app.MapDelete("/api/files/{id}", (string id) =>
{
    lock (gate)
    {
        if (!nodes.TryGetValue(id, out var file) || file.IsFolder) return Error(404, "ファイルが見つかりません");
        nodes.Remove(id);
        return Results.Json(new { id });
    }
});

app.Run();

static async Task<byte[]> ReadAllAsync(IFormFile upload)
{
    using var buffer = new MemoryStream();
    await upload.CopyToAsync(buffer);
    return buffer.ToArray();
}

sealed class Node
{
    public string Id = "";
    public string Name = "";
    public string? ParentId;
    public bool IsFolder;
    public byte[] Data = Array.Empty<byte>();
    public string Sha256 = "";
    public DateTime UpdatedAt = DateTime.UtcNow;

    public void SetData(byte[] data)
    {
        Data = data;
        Sha256 = Sha256Hex(data);
        UpdatedAt = DateTime.UtcNow;
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}

sealed class LoginCode(string challenge)
{
    public string Challenge { get; } = challenge;
    public bool Used { get; set; }
}

record TokenRequest(string? code, string? verifier);
record FolderRequest(string? name, string? parentId);
