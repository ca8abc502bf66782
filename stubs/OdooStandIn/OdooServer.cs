// Stands in for the Odoo server with the pelvonia repository module, as OdooJsonRpcClient talks to it:
// /web/database/list, /jsonrpc (common.login, object.execute_kw search_read/create/write), /web/session/authenticate,
// and the controllers /api/repository/<id>/git-access and /git-sync. Records live in memory, loaded from seed.json.
// Also stands in for its git host: each repository's bare repo (made on demand under gitRoot) over smart HTTP
// through `git http-backend`, for the holder of a token that git-access handed out.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OdooStandIn;

/// <summary>A small working Odoo server on 127.0.0.1; Start it, then Dispose to stop.</summary>
public sealed class OdooServer : IDisposable
{
    private const string Repositories = "pelvonia.repostories", Files = "pelvonia.repository.files";
    private const string Branch = "master";

    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly string _gitRoot;
    private readonly string _db;
    private readonly Dictionary<string, List<JsonObject>> _models = new();
    private readonly JsonObject _many2one, _many2many, _defaults;
    private readonly Dictionary<string, int> _sessions = new();
    private readonly Dictionary<string, (int RepoId, string Login)> _tokens = new();

    private OdooServer(int port, string seedPath, string gitRoot)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        _db = (string)seed["database"]!;
        _many2one = seed["many2one"]!.AsObject();
        _many2many = seed["many2many"]!.AsObject();
        _defaults = seed["defaults"]!.AsObject();
        foreach (var (model, records) in seed["models"]!.AsObject())
            _models[model] = records!.AsArray().Select(r => r!.AsObject()).ToList();
        _gitRoot = gitRoot;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    /// <summary>http://127.0.0.1:port</summary>
    public string BaseUrl { get; }

    /// <summary>Loads the seed and answers on 127.0.0.1:<paramref name="port"/>; bare git repositories go under <paramref name="gitRoot"/>.</summary>
    public static OdooServer Start(int port, string seedPath, string gitRoot)
    {
        var server = new OdooServer(port, seedPath, gitRoot);
        server._listener.Start();
        _ = server.AcceptLoopAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // listener closed
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path.StartsWith("/git/"))
            {
                await ServeGitAsync(ctx, path);
                return;
            }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var request = body.StartsWith('{') ? JsonNode.Parse(body) as JsonObject : null;
            if (request == null || !IsJsonRoute(path))
            {
                await WriteAsync(resp, 404, "text/html", "<html><body><h1>Not Found</h1></body></html>");
                return;
            }
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
            try
            {
                JsonNode? result;
                lock (_lock) result = Route(path, request["params"] as JsonObject ?? new JsonObject(), ctx);
                reply["result"] = result;
            }
            catch (Exception ex)
            {
                var e = ex as OdooError ?? new OdooError("builtins." + ex.GetType().Name, ex.Message);
                reply["error"] = new JsonObject
                {
                    ["code"] = e.Code,
                    ["message"] = e.Title,
                    ["data"] = new JsonObject
                    {
                        ["name"] = e.Name, ["debug"] = $"Traceback (most recent call last):\n{e.Name}: {e.Message}",
                        ["message"] = e.Message, ["arguments"] = new JsonArray(e.Message), ["context"] = new JsonObject()
                    }
                };
            }
            await WriteAsync(resp, 200, "application/json", reply.ToJsonString());
        }
        catch (Exception e)
        {
            try { await WriteAsync(resp, 500, "text/plain", e.Message); } catch (Exception) { }
        }
        finally
        {
            resp.Close();
        }
    }

    private static bool IsJsonRoute(string path) =>
        path is "/web/database/list" or "/jsonrpc" or "/web/session/authenticate" || RepoRoute.IsMatch(path);

    private static readonly Regex RepoRoute = new(@"^/api/repository/(\d+)/(git-access|git-sync)$");

    private static async Task WriteAsync(HttpListenerResponse resp, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        resp.StatusCode = status;
        resp.ContentType = type + "; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
    }

    private JsonNode? Route(string path, JsonObject p, HttpListenerContext ctx)
    {
        switch (path)
        {
            case "/web/database/list":
                return new JsonArray(_db);
            case "/web/session/authenticate":
                var uid = FindUser((string?)p["db"], (string?)p["login"], (string?)p["password"])
                          ?? throw new OdooError("odoo.exceptions.AccessDenied", "Access Denied");
                var sid = NewSecret();
                _sessions[sid] = uid;
                ctx.Response.AppendHeader("Set-Cookie", $"session_id={sid}; Path=/; HttpOnly");
                return new JsonObject { ["uid"] = uid, ["db"] = _db, ["username"] = (string?)p["login"] };
            case "/jsonrpc":
                var args = p["args"] as JsonArray ?? new JsonArray();
                return ((string?)p["service"], (string?)p["method"]) switch
                {
                    ("common", "login") => Login(args),
                    ("object", "execute_kw") => ExecuteKw(args),
                    var (s, m) => throw new OdooError("builtins.NameError", $"Service '{s}' has no method '{m}'")
                };
        }
        var route = RepoRoute.Match(path);
        var sessionUid = SessionUid(ctx.Request.Headers["Cookie"])
                         ?? throw new OdooError("odoo.http.SessionExpiredException", "Session expired", 100, "Odoo Session Expired");
        var repoId = int.Parse(route.Groups[1].Value);
        if (Find(Repositories, repoId) == null)
            return new JsonObject { ["success"] = false, ["error"] = $"Repository {repoId} not found." };
        return route.Groups[2].Value == "git-access" ? GitAccess(repoId, sessionUid, ctx.Request.Url!.Authority) : GitSync(repoId);
    }

    private int? SessionUid(string? cookieHeader)
    {
        foreach (var part in (cookieHeader ?? "").Split(';', StringSplitOptions.TrimEntries))
            if (part.StartsWith("session_id=") && _sessions.TryGetValue(part["session_id=".Length..], out var uid))
                return uid;
        return null;
    }

    private int? FindUser(string? db, string? login, string? password)
    {
        if (db != _db) throw new OdooError("psycopg2.OperationalError", $"database \"{db}\" does not exist");
        return (int?)_models["res.users"].FirstOrDefault(u => (string?)u["login"] == login && (string?)u["password"] == password)?["id"];
    }

    private JsonNode Login(JsonArray a) => FindUser((string?)a[0], (string?)a[1], (string?)a[2]) is int uid ? uid : false;

    private JsonNode ExecuteKw(JsonArray a)
    {
        if (a.Count < 6 || (string?)a[0] != _db
            || !_models["res.users"].Any(u => JsonNode.DeepEquals(u["id"], a[1]) && JsonNode.DeepEquals(u["password"], a[2])))
            throw new OdooError("odoo.exceptions.AccessDenied", "Access Denied");
        var model = (string)a[3]!;
        if (!_models.TryGetValue(model, out var records))
            throw new OdooError("builtins.KeyError", $"'{model}'");
        var pos = a[5]!.AsArray();
        var kw = a.Count > 6 ? a[6] as JsonObject : null;
        // Only search_read, create and write are answered. Odoo models also answer search, read,
        // search_count, unlink and more, which give AttributeError here.
        switch ((string?)a[4])
        {
            case "search_read":
                var fields = (kw?["fields"] as JsonArray)?.Select(f => (string)f!).ToList();
                var limit = (int?)kw?["limit"] ?? int.MaxValue;
                var domain = pos.Count > 0 ? pos[0]!.AsArray() : new JsonArray();
                // Like Odoo, archived records stay out unless the domain names "active" or the context says active_test false.
                var activeTest = ((bool?)kw?["context"]?["active_test"] ?? true)
                    && !domain.Any(leaf => (string?)leaf![0] == "active");
                // Rows come in the order the records were seeded or created, and offset and order
                // keywords are ignored. Odoo's search_read applies them, and without order it
                // sorts by the model's default order.
                return new JsonArray(records.Where(r => !activeTest || (bool?)r["active"] != false)
                    .Where(r => domain.All(leaf => Matches(r, leaf!.AsArray()))).Take(limit)
                    .Select(r => (JsonNode)Read(r, fields ?? r.Select(kv => kv.Key).ToList())).ToArray());
            case "create":
                return Create(model, pos[0]!.AsObject())["id"]!.DeepClone();
            case "write":
                var targets = pos[0]!.AsArray().Select(id => records.FirstOrDefault(r => JsonNode.DeepEquals(r["id"], id))
                    ?? throw new OdooError("odoo.exceptions.MissingError",
                        $"Record does not exist or has been deleted.\n(Record: {model}({id?.ToJsonString()},), User: {a[1]})")).ToList();
                foreach (var target in targets) Assign(target, pos[1]!.AsObject());
                return true;
            default:
                throw new OdooError("builtins.AttributeError", $"The method '{a[4]}' does not exist on the model '{model}'");
        }
    }

    private JsonObject Create(string model, JsonObject values)
    {
        var records = _models[model];
        var rec = _defaults[model]?.DeepClone().AsObject() ?? new JsonObject();
        rec["id"] = records.Count == 0 ? 1 : records.Max(r => (int)r["id"]!) + 1;
        rec["create_date"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        Assign(rec, values);
        if (model == Repositories)
            rec["repository_full_name"] = IdOf(rec["subcode_id"]) is int sub
                ? $"{DisplayName((string)_many2one["subcode_id"]!, sub)}/{rec["repo_name"]}" : (string?)rec["repo_name"];
        records.Add(rec);
        return rec;
    }

    private JsonObject Read(JsonObject rec, IEnumerable<string> fields)
    {
        var row = new JsonObject { ["id"] = rec["id"]!.DeepClone() };
        foreach (var f in fields.Where(f => f != "id"))
        {
            var v = rec[f];
            // A field the record does not hold reads as false, or [] for a many2many field. Odoo
            // instead raises an error for a field name the model does not define.
            row[f] = v == null ? (_many2many.ContainsKey(f) ? new JsonArray() : false)
                : _many2one[f] is JsonNode co && IdOf(v) is int id ? new JsonArray(id, DisplayName((string)co!, id))
                : v.DeepClone();
        }
        return row;
    }

    private void Assign(JsonObject rec, JsonObject values)
    {
        foreach (var (f, v) in values)
        {
            if (!_many2many.ContainsKey(f)) { rec[f] = v?.DeepClone(); continue; }
            // Only the (6, _, ids) replace command is taken, and its id list becomes the stored
            // value. Odoo also accepts the other x2many commands, such as (4, id) to link and (3,
            // id) to unlink, which raise ValueError here.
            foreach (var cmd in v!.AsArray())
                rec[f] = (int?)cmd?[0] == 6 ? cmd[2]!.DeepClone()
                    : throw new OdooError("builtins.ValueError", $"Unsupported many2many command {cmd?.ToJsonString()}");
        }
    }

    /// <summary>
    /// Only the =, in and =ilike operators are handled, and search_read ANDs every [field,
    /// operator, value] leaf. Odoo also accepts operators such as !=, like, ilike and child_of, and
    /// the prefix operators | &amp; !. Here any other operator raises ValueError, and a bare string
    /// leaf such as | fails when it is read as a triple.
    /// </summary>
    private bool Matches(JsonObject rec, JsonArray leaf)
    {
        var (path, op, value) = ((string)leaf[0]!, (string)leaf[1]!, leaf[2]);
        var actual = Get(rec, path.Split('.')) ?? false;
        return op switch
        {
            "=" => JsonNode.DeepEquals(actual, value),
            "in" => value!.AsArray().Any(v => JsonNode.DeepEquals(actual, v)),
            "=ilike" => actual is JsonValue s && s.TryGetValue<string>(out var text)
                        && Regex.IsMatch(text, "^" + Regex.Replace((string)value!, @"(?s)\\(.)|%|_|.", m => m.Groups[1].Success
                            ? Regex.Escape(m.Groups[1].Value) : m.Value == "%" ? ".*" : m.Value == "_" ? "." : Regex.Escape(m.Value)) + "$",
                            RegexOptions.IgnoreCase | RegexOptions.Singleline),
            _ => throw new OdooError("builtins.ValueError", $"Invalid leaf {leaf.ToJsonString()}")
        };
    }

    private JsonNode? Get(JsonObject? rec, string[] path)
    {
        for (var i = 0; i < path.Length - 1 && rec != null; i++)
            rec = _many2one[path[i]] is JsonNode co && IdOf(rec[path[i]]) is int id ? Find((string)co!, id) : null;
        return rec?[path[^1]];
    }

    private static int? IdOf(JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out var id) ? id : null;

    private JsonObject? Find(string model, int id) => _models[model].FirstOrDefault(r => (int)r["id"]! == id);

    private string DisplayName(string model, int id)
    {
        var rec = Find(model, id);
        return (string?)rec?["name"] ?? (string?)rec?["repository_full_name"] ?? $"{model},{id}";
    }

    private static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));

    private JsonNode GitAccess(int repoId, int uid, string authority)
    {
        var login = (string)Find("res.users", uid)!["login"]!;
        EnsureBareRepo(repoId);
        var token = NewSecret();
        _tokens[token] = (repoId, login);
        return new JsonObject
        {
            ["success"] = true, ["git_url"] = $"http://{authority}/git/{repoId}.git",
            ["token"] = token, ["username"] = login, ["branch"] = Branch
        };
    }

    private JsonNode GitSync(int repoId)
    {
        var (processed, postprocessed) = Sync(repoId, EnsureBareRepo(repoId));
        return new JsonObject { ["success"] = true, ["files_processed"] = processed, ["postprocessing_triggered"] = postprocessed };
    }

    /// <summary>The repository's bare repo; a new one starts with its active file records (first attachment as content).</summary>
    private string EnsureBareRepo(int repoId)
    {
        var bare = Path.Combine(_gitRoot, $"{repoId}.git");
        if (Directory.Exists(bare)) return bare;
        Directory.CreateDirectory(_gitRoot);
        Git(_gitRoot, null, "init", "--bare", "--initial-branch=" + Branch, bare);
        Git(bare, null, "config", "http.receivepack", "true");
        var import = new MemoryStream();
        void Put(string text) => import.Write(Encoding.UTF8.GetBytes(text));
        const string message = "Repository created in Odoo";
        Put($"commit refs/heads/{Branch}\ncommitter Odoo <odoo@pelvonia.example> {DateTimeOffset.UtcNow.ToUnixTimeSeconds()} +0000\n");
        Put($"data {message.Length}\n{message}\n");
        foreach (var file in RepoFiles(repoId).Where(f => (bool?)f["active"] == true))
        {
            var attachment = IdOf((file["file_attachment"] as JsonArray)?.FirstOrDefault()) is int a ? Find("ir.attachment", a) : null;
            var content = (string?)attachment?["datas"] is string datas ? Convert.FromBase64String(datas) : [];
            Put($"M 100644 inline {RepoPath(file)}\ndata {content.Length}\n");
            import.Write(content);
            Put("\n");
        }
        Git(bare, import.ToArray(), "fast-import", "--quiet");
        Sync(repoId, bare);
        return bare;
    }

    /// <summary>Reads the branch's tree into the repository's file records: new, changed, gone (inactive).</summary>
    private (int Processed, int Postprocessed) Sync(int repoId, string bare)
    {
        var tree = Encoding.UTF8.GetString(Git(bare, null, "ls-tree", "-r", "-z", Branch))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('\t', 2))
            .ToDictionary(e => e[1], e => e[0].Split(' ')[2]); // path -> blob
        int processed = 0, postprocessed = 0;
        foreach (var (path, blob) in tree)
        {
            var rec = RepoFiles(repoId).FirstOrDefault(f => RepoPath(f) == path);
            if (rec != null && (string?)rec["git_blob"] == blob && (bool?)rec["active"] == true) continue;
            var slash = path.LastIndexOf('/');
            rec ??= Create(Files, new JsonObject
            {
                ["repository_id"] = repoId, ["name"] = path[(slash + 1)..], ["path_to_file"] = "/" + path[..Math.Max(slash, 0)],
                ["file_type"] = Path.GetExtension(path).TrimStart('.').ToLowerInvariant()
            });
            rec["git_blob"] = blob;
            rec["active"] = true;
            processed++;
            if ((string?)rec["file_type"] == "dwg") postprocessed++;
        }
        foreach (var gone in RepoFiles(repoId).Where(f => (bool?)f["active"] == true && !tree.ContainsKey(RepoPath(f))))
        {
            gone["active"] = false;
            processed++;
        }
        return (processed, postprocessed);
    }

    private List<JsonObject> RepoFiles(int repoId) => _models[Files].Where(f => IdOf(f["repository_id"]) == repoId).ToList();

    private static string RepoPath(JsonObject file) =>
        (((string?)file["path_to_file"] ?? "").Trim('/') + "/" + (string?)file["name"]).TrimStart('/');

    private static byte[] Git(string workDir, byte[]? input, params string[] args)
    {
        var psi = new ProcessStartInfo("git", args)
            { WorkingDirectory = workDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.BaseStream.Write(input ?? []);
        p.StandardInput.Close();
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.WaitForExit();
        return p.ExitCode == 0 ? output.ToArray() : throw new InvalidOperationException($"git {args[0]}: {err.Result}");
    }

    private static readonly Regex GitRoute = new(@"^/git/(\d+)\.git/");

    /// <summary>git smart HTTP through `git http-backend` (CGI), for the user and token that git-access issued.</summary>
    private async Task ServeGitAsync(HttpListenerContext ctx, string path)
    {
        var (req, resp) = (ctx.Request, ctx.Response);
        var route = GitRoute.Match(path);
        var auth = req.Headers["Authorization"] is string h && h.StartsWith("Basic ")
            ? Encoding.UTF8.GetString(Convert.FromBase64String(h[6..])).Split(':', 2) : [];
        bool allowed;
        lock (_lock)
            allowed = route.Success && auth.Length == 2 && _tokens.TryGetValue(auth[1], out var t)
                      && t.RepoId == int.Parse(route.Groups[1].Value) && t.Login == auth[0];
        if (!allowed)
        {
            resp.AddHeader("WWW-Authenticate", "Basic realm=\"Pelvonia git\"");
            await WriteAsync(resp, 401, "text/plain", "Authentication required");
            return;
        }
        var psi = new ProcessStartInfo("git", "http-backend")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["GIT_PROJECT_ROOT"] = _gitRoot;
        psi.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
        psi.Environment["PATH_INFO"] = path["/git".Length..];
        psi.Environment["REQUEST_METHOD"] = req.HttpMethod;
        psi.Environment["QUERY_STRING"] = req.Url!.Query.TrimStart('?');
        psi.Environment["CONTENT_TYPE"] = req.ContentType ?? "";
        psi.Environment["REMOTE_USER"] = auth[0];
        psi.Environment["REMOTE_ADDR"] = req.RemoteEndPoint.Address.ToString();
        psi.Environment["HTTP_CONTENT_ENCODING"] = req.Headers["Content-Encoding"] ?? "";
        psi.Environment["GIT_PROTOCOL"] = req.Headers["Git-Protocol"] ?? "";
        using var p = Process.Start(psi)!;
        _ = p.StandardError.ReadToEndAsync();
        var feed = Task.Run(async () =>
        {
            await req.InputStream.CopyToAsync(p.StandardInput.BaseStream);
            p.StandardInput.Close();
        });
        var output = p.StandardOutput.BaseStream;
        var head = new StringBuilder();
        for (int b; !head.ToString().EndsWith("\n\n") && !head.ToString().EndsWith("\r\n\r\n") && (b = output.ReadByte()) >= 0;)
            head.Append((char)b);
        foreach (var line in head.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (name, value) = (line[..line.IndexOf(':')], line[(line.IndexOf(':') + 1)..].Trim());
            if (name == "Status") resp.StatusCode = int.Parse(value[..3]);
            else if (name == "Content-Type") resp.ContentType = value;
            else if (name != "Content-Length") resp.AddHeader(name, value);
        }
        resp.SendChunked = true;
        await output.CopyToAsync(resp.OutputStream);
        try { await feed; } catch (IOException) { } // the backend may stop reading early
        await p.WaitForExitAsync();
    }

    private sealed class OdooError(string name, string message, int code = 200, string title = "Odoo Server Error") : Exception(message)
    {
        public string Name { get; } = name;
        public int Code { get; } = code;
        public string Title { get; } = title;
    }
}
