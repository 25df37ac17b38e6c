/*
 * Wraps the server's JSON API under /api/ for the profile, desktop sign-in, folder listing, file
 * download, upload, rename, move and delete. Each call builds its request through Request, which
 * adds a Bearer header from the settable Token property, and sends it on one shared HttpClient
 * whose base address is the server URL plus "/api/". Failed responses become ApiException, with
 * the message taken from ReadErrorAsync. Response bodies are parsed into loose dictionaries and
 * read through Str, Num and DateMs, which give null or 0 for missing or unusable values instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DralaVik
{
    /// <summary>
    /// Carries the HTTP status along with the error text. Code is set only when a caller passes it,
    /// as DownloadFileAsync does with RESTORE_REQUIRED for a 202 response.
    /// </summary>
    sealed class ApiException : Exception
    {
        public int StatusCode { get; private set; }
        public string Code { get; private set; }

        public ApiException(int status, string message, string code = null) : base(message)
        {
            StatusCode = status;
            Code = code;
        }
    }

    /// <summary>One folder or file from /api/folders?parent=...</summary>
    sealed class RemoteEntry
    {
        public string Id;
        public string Name;
        public string ParentId;
        public bool IsFolder;
        /// <summary>
        /// Always 0 for folders. For files it is read from size_bytes, or 0 when that value is
        /// missing or not a number.
        /// </summary>
        public long Size;
        /// <summary>
        /// The server's text as given, or null when the key is absent.
        /// </summary>
        public string Sha256;
        public long UpdatedMs; // Unix ms, 0 for folders
        public string Path;    // full path under the sync root e.g. "A/B"
    }

    /// <summary>
    /// Profile and quota read from user/me. Numbers default to 0 when absent, so a QuotaBytes of 0
    /// looks the same as a missing value.
    /// </summary>
    sealed class MeResult
    {
        public string Email;
        public string FullName;
        public string OrgId;
        public string OrgName;
        public long QuotaBytes;
        public long UsedBytes;
    }

    /// <summary>
    /// Result of the desktop code exchange. Email and the org fields stay null when the response
    /// has no user or org object.
    /// </summary>
    sealed class TokenResult
    {
        public string Token;
        public string Email;
        public string OrgId;
        public string OrgName;
    }

    sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// A single client serves every call, so connections are reused; only Dispose releases it.
        /// </summary>
        readonly HttpClient _http;

        /// <summary>
        /// Request reads this each time it builds a request, so assigning a new token affects later
        /// calls without rebuilding the client.
        /// </summary>
        public string Token { get; set; }
        public string ServerUrl { get; private set; }

        public ApiClient(string serverUrl, string token)
        {
            ServerUrl = (serverUrl ?? AppConfig.DefaultServer).TrimEnd('/');
            Token = token;

            // Responses compressed with gzip or deflate are unpacked before the code below reads
            // them.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            // A long timeout is set because an upload sends a whole file in one request. The
            // cancellation token can still stop a call sooner.
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(ServerUrl + "/api/"),
                Timeout = TimeSpan.FromMinutes(15),
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("DralaVik/1.0 (Windows)");
        }

        /// <summary>
        /// A request message can be sent only once, so each call builds a new one here. The
        /// Authorization header reflects the Token at build time; with no token the request goes
        /// out without one.
        /// </summary>
        HttpRequestMessage Request(HttpMethod method, string path, HttpContent content = null)
        {
            var req = new HttpRequestMessage(method, path);
            if (!string.IsNullOrEmpty(Token))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            }
            if (content != null) req.Content = content;
            return req;
        }

        static StringContent JsonBody(string json)
        {
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Prefers the "error" field when the body parses as a JSON object with a non-null value
        /// there. Otherwise it uses a fixed sign-in-expired message for 401, or a generic message
        /// with the numeric status, such as 503. Parse failures are swallowed because an error body
        /// need not be JSON.
        /// </summary>
        async Task<string> ReadErrorAsync(HttpResponseMessage res)
        {
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            string msg = null;
            try
            {
                var obj = Json.Deserialize<Dictionary<string, object>>(text);
                if (obj != null)
                {
                    if (obj.ContainsKey("error") && obj["error"] != null) msg = Convert.ToString(obj["error"], CultureInfo.InvariantCulture);
                }
            }
            catch { }
            if (string.IsNullOrEmpty(msg))
            {
                msg = res.StatusCode == HttpStatusCode.Unauthorized
                    ? "ログインの有効期限が切れました。もう一度ログインしてください。"
                    : "サーバーエラー (" + (int)res.StatusCode + ")";
            }
            return msg;
        }

        /// <summary>
        /// Shared GET for the JSON endpoints. It returns the body text on success and throws
        /// ApiException carrying the status otherwise.
        /// </summary>
        async Task<string> GetStringAsync(string path, CancellationToken ct)
        {
            using (var res = await _http.SendAsync(Request(HttpMethod.Get, path), ct).ConfigureAwait(false))
            {
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
                return await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Current user + organization and the shared quota (bytes).</summary>
        public async Task<MeResult> GetMeAsync(CancellationToken ct)
        {
            var text = await GetStringAsync("user/me", ct).ConfigureAwait(false);
            var root = Json.Deserialize<Dictionary<string, object>>(text);
            // A missing or non-object "user" is reported as a 500 ApiException, so callers handle
            // it like any other server failure.
            var user = root != null && root.ContainsKey("user") ? root["user"] as Dictionary<string, object> : null;
            if (user == null) throw new ApiException(500, "プロフィールを取得できませんでした");
            return new MeResult
            {
                Email = Str(user, "email"),
                FullName = Str(user, "fullName"),
                OrgId = Str(user, "orgId"),
                OrgName = Str(user, "orgName"),
                QuotaBytes = Num(user, "quotaBytes"),
                UsedBytes = Num(user, "usedBytes"),
            };
        }

        /// <summary>Exchanges the one-time desktop code + PKCE verifier for a JWT.</summary>
        public async Task<TokenResult> ExchangeDesktopAsync(string code, string verifier, CancellationToken ct)
        {
            // The one-time code and its verifier are posted together as a JSON body.
            var body = Json.Serialize(new Dictionary<string, object> { { "code", code }, { "verifier", verifier } });
            using (var res = await _http.SendAsync(Request(HttpMethod.Post, "auth/desktop/token", JsonBody(body)), ct).ConfigureAwait(false))
            {
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
                var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = Json.Deserialize<Dictionary<string, object>>(text);
                // The user and org objects are optional. A missing one leaves its fields null
                // rather than failing the sign-in.
                var user = root.ContainsKey("user") ? root["user"] as Dictionary<string, object> : null;
                var org = root.ContainsKey("org") ? root["org"] as Dictionary<string, object> : null;
                return new TokenResult
                {
                    Token = Str(root, "token"),
                    Email = user != null ? Str(user, "email") : null,
                    OrgId = org != null ? Str(org, "id") : null,
                    OrgName = org != null ? Str(org, "name") : null,
                };
            }
        }

        /// <summary>Lists one level. parentId = "" (null) means the organization root.</summary>
        public async Task<List<RemoteEntry>> ListChildrenAsync(string parentId, CancellationToken ct)
        {
            // A null or empty parent lists the root without a query. Other ids are escaped, so
            // characters such as & or spaces cannot break the query string.
            var path = string.IsNullOrEmpty(parentId) ? "folders" : "folders?parent=" + Uri.EscapeDataString(parentId);
            var text = await GetStringAsync(path, ct).ConfigureAwait(false);
            var root = Json.Deserialize<Dictionary<string, object>>(text);
            var list = new List<RemoteEntry>();
            // Folders are added before files, and each group keeps the server's order.
            AddEntries(list, root, "folders", true);
            AddEntries(list, root, "files", false);
            return list;
        }

        /// <summary>
        /// Reads one array from the listing response. A missing key, a non-array value or a
        /// non-object item is skipped, so a malformed entry never fails the whole listing. Path is
        /// not set here.
        /// </summary>
        static void AddEntries(List<RemoteEntry> target, Dictionary<string, object> root, string key, bool isFolder)
        {
            if (root == null || !root.ContainsKey(key)) return;
            // Any enumerable is accepted as the array. A string value would enumerate as
            // characters, and the cast below then skips each of them.
            var items = root[key] as System.Collections.IEnumerable;
            if (items == null) return;
            foreach (var raw in items)
            {
                var d = raw as Dictionary<string, object>;
                if (d == null) continue;
                target.Add(new RemoteEntry
                {
                    Id = Str(d, "id"),
                    Name = Str(d, "name"),
                    ParentId = Str(d, "parent_id"),
                    IsFolder = isFolder,
                    Size = isFolder ? 0 : Num(d, "size_bytes"),
                    Sha256 = Str(d, "sha256"),
                    UpdatedMs = DateMs(d, "updated_at"),
                });
            }
        }

        /// <summary>
        /// Downloads a file to the given path. Throws ApiException(202) while the file
        /// is still being restored.
        /// </summary>
        public async Task DownloadFileAsync(string fileId, string destinationPath, CancellationToken ct)
        {
            // ResponseHeadersRead lets the call return once the headers arrive, so the body is
            // streamed to disk rather than buffered in memory.
            using (var res = await _http.SendAsync(
                Request(HttpMethod.Get, "files/" + Uri.EscapeDataString(fileId)),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // This check comes before the success test because 202 counts as success; without
                // it the pending response body would be written out as the file.
                if (res.StatusCode == HttpStatusCode.Accepted)
                {
                    throw new ApiException(202, "このファイルは復元中です。しばらく待ってから再度同期してください。", "RESTORE_REQUIRED");
                }
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));

                // Parent directories are created first. A bare file name has no directory part and
                // skips this step.
                var dir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var input = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await input.CopyToAsync(output, 81920, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Uploads a new file under parentId ("" = organization root). Returns the file id.</summary>
        public async Task<string> UploadNewAsync(string filePath, string parentId, string name, CancellationToken ct)
        {
            // The multipart body holds the file part and, when a parent is given, a parent field.
            // Disposing the form also disposes the file stream wrapped inside it.
            using (var form = new MultipartFormDataContent())
            {
                AddFile(form, filePath, name);
                // Leaving out the parent field means the organization root.
                if (!string.IsNullOrEmpty(parentId)) AddField(form, "parent", parentId);
                using (var res = await _http.SendAsync(Request(HttpMethod.Post, "files", form), ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
                    var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var root = Json.Deserialize<Dictionary<string, object>>(text);
                    // Null when the response has no id.
                    return Str(root, "id");
                }
            }
        }

        /// <summary>
        /// Posts a new version of an existing file. Only the status is checked; the response body
        /// is not read.
        /// </summary>
        public async Task UploadVersionAsync(string fileId, string filePath, string name, CancellationToken ct)
        {
            using (var form = new MultipartFormDataContent())
            {
                AddFile(form, filePath, name);
                using (var res = await _http.SendAsync(
                    Request(HttpMethod.Post, "files/" + Uri.EscapeDataString(fileId) + "/versions", form), ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
                }
            }
        }

        /// <summary>
        /// Sets the MIME type from the name and writes Content-Disposition by hand, so a non-ASCII
        /// name survives in two forms: filename holds an ASCII-only fallback and filename* holds
        /// the UTF-8 percent-encoded name. FileShare.ReadWrite lets the file be read even while
        /// another process has it open for writing.
        /// </summary>
        static void AddFile(MultipartFormDataContent form, string filePath, string name)
        {
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var content = new StreamContent(stream, 81920);
            content.Headers.ContentType = new MediaTypeHeaderValue(TextUtil.MimeType(name));
            var safe = TextUtil.SafeName(name);
            var plain = new StringBuilder();
            // Each non-ASCII character, double quote and backslash becomes an underscore. For
            // example, "Café.txt" gives filename "Caf_.txt", while filename* below carries
            // "Caf%C3%A9.txt".
            foreach (var c in safe) plain.Append(c <= 0x7f && c != '"' && c != '\\' ? c : '_');
            var encoded = Uri.EscapeDataString(safe);
            // The header goes in as raw text, bypassing the typed Content-Disposition parser.
            content.Headers.TryAddWithoutValidation("Content-Disposition",
                "form-data; name=\"file\"; filename=\"" + plain + "\"; filename*=utf-8''" + encoded);
            form.Add(content);
        }

        static void AddField(MultipartFormDataContent form, string name, string value)
        {
            // A null value is sent as an empty field.
            var content = new StringContent(value ?? string.Empty, Encoding.UTF8);
            content.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"" + name + "\"");
            form.Add(content);
        }

        public async Task<string> CreateFolderAsync(string name, string parentId, CancellationToken ct)
        {
            // An empty parent id is sent as JSON null rather than an empty string.
            var body = Json.Serialize(new Dictionary<string, object>
            {
                { "name", name },
                { "parentId", string.IsNullOrEmpty(parentId) ? null : parentId },
            });
            using (var res = await _http.SendAsync(Request(HttpMethod.Post, "folders", JsonBody(body)), ct).ConfigureAwait(false))
            {
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
                var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Str(Json.Deserialize<Dictionary<string, object>>(text), "id");
            }
        }

        public async Task RenameFolderAsync(string folderId, string name, CancellationToken ct)
        {
            var body = Json.Serialize(new Dictionary<string, object> { { "name", name } });
            await PatchAsync("folders/" + Uri.EscapeDataString(folderId), body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends only the changes asked for: name when it is not null, and parentId only when move
        /// is true, with an empty id sent as null. For example, a rename alone sends {"name":"x"};
        /// a move with parentId "" sends {"parentId":null}; name null with move false sends {}.
        /// </summary>
        public async Task PatchFileAsync(string fileId, string name, string parentId, bool move, CancellationToken ct)
        {
            var ops = new Dictionary<string, object>();
            if (name != null) ops["name"] = name;
            if (move) ops["parentId"] = string.IsNullOrEmpty(parentId) ? null : parentId;
            await PatchAsync("files/" + Uri.EscapeDataString(fileId), Json.Serialize(ops), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The PATCH method is created by name. Both the request and the response are disposed
        /// after the status check.
        /// </summary>
        async Task PatchAsync(string path, string body, CancellationToken ct)
        {
            var content = JsonBody(body);
            using (var req = Request(new HttpMethod("PATCH"), path, content))
            using (var res = await _http.SendAsync(req, ct).ConfigureAwait(false))
            {
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
            }
        }

        public async Task DeleteFileAsync(string fileId, CancellationToken ct)
        {
            using (var res = await _http.SendAsync(Request(HttpMethod.Delete, "files/" + Uri.EscapeDataString(fileId)), ct).ConfigureAwait(false))
            {
                // A 404 is treated as already deleted, so repeating a delete does not throw. The
                // same holds for folders below.
                if (res.StatusCode == HttpStatusCode.NotFound) return;
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
            }
        }

        public async Task DeleteFolderAsync(string folderId, CancellationToken ct)
        {
            using (var res = await _http.SendAsync(Request(HttpMethod.Delete, "folders/" + Uri.EscapeDataString(folderId)), ct).ConfigureAwait(false))
            {
                if (res.StatusCode == HttpStatusCode.NotFound) return;
                if (!res.IsSuccessStatusCode) throw new ApiException((int)res.StatusCode, await ReadErrorAsync(res).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Returns the value as invariant-culture text, so a number comes back as its digits. A
        /// missing key, a null value or a null dictionary all give null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key)
        {
            return d != null && d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key], CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// A numeric string such as "42" converts to 42, and a fraction is rounded to even, so 2.5
        /// gives 2. Missing values and any failed conversion, such as "abc" or a number beyond the
        /// long range, give 0.
        /// </summary>
        static long Num(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToInt64(d[key], CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// RoundtripKind keeps a trailing Z or offset in the parsed kind before TextUtil.ToUnixMs
        /// converts it. Empty or unparsable text gives 0.
        /// </summary>
        static long DateMs(Dictionary<string, object> d, string key)
        {
            var v = Str(d, key);
            if (string.IsNullOrEmpty(v)) return 0;
            DateTime dt;
            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                return TextUtil.ToUnixMs(dt);
            return 0;
        }

        public void Dispose() { _http.Dispose(); }
    }
}
