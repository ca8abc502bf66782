/*
 * Talks to an Odoo server over HTTP using JSON-RPC 2.0 envelopes. It covers database listing,
 * login, session-cookie authentication, reads and writes on repository, file, component,
 * representation, attachment and subcode models, and two cookie-authenticated repository git
 * endpoints. Most public methods check their arguments, build a domain and kwargs for execute_kw,
 * and pass them to CallAsync, which wraps them for /jsonrpc and hands off to PostRawAsync; that
 * turns empty, HTML, non-2xx and non-JSON replies into exceptions and returns the parsed envelope.
 * Each caller then reads envelope["result"] and, when its shape is wrong, throws what
 * CreateOdooException builds from the envelope. The git methods authenticate with the cookie
 * string GetSessionCookieAsync returns, and all calls on an instance share one HttpClient and one
 * request-id counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SyroMex.Models;
using SyroMex.Helpers;

namespace SyroMex
{
    /// <summary>
    /// Owns a single HttpClient for its whole life; disposing the instance disposes that client
    /// and, when one was passed to the constructor, the handler as well, so an instance should be
    /// kept and reused rather than created per call.
    /// </summary>
    public sealed class OdooJsonRpcClient : IDisposable
    {
        /// <summary>
        /// Used by every request; timeout, Accept and User-Agent are set once in the constructor,
        /// while per-request data such as the session Cookie goes on each HttpRequestMessage
        /// instead of on these shared defaults.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Target of CallAsync, so login and every execute_kw call are posted here.
        /// </summary>
        private readonly Uri _jsonRpcEndpoint;       // <base>/jsonrpc
        /// <summary>
        /// Only GetDatabasesAsync posts to this address.
        /// </summary>
        private readonly Uri _dbListEndpoint;        // <base>/web/database/list
        /// <summary>
        /// Held without a trailing slash; CallJsonControllerAsync appends paths that start with "/"
        /// to it, and several error messages quote it so a wrong base address is visible.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Shared by all calls on the instance; Interlocked.Increment returns the incremented
        /// value, so the first request sent carries id 2 and concurrent calls still get distinct
        /// ids. No response is matched back to its id here.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// Prefix for the repository JSON controllers; GetGitAccessAsync and GitSyncAsync append
        /// "/{id}/git-access" or "/{id}/git-sync" to it.
        /// </summary>
        private const string ApiEndpointPrefix = "/api/repository";

        /// <summary>
        /// Takes an absolute base URL, which may include a path below the host; the optional
        /// handler lets callers supply their own transport, and the new HttpClient takes ownership
        /// of it.
        /// </summary>
        public OdooJsonRpcClient(string baseUrl, HttpMessageHandler? handler = null)
        {
            // Null, empty or whitespace URLs fail here; a relative URL passes this check but then
            // fails in the Uri constructor below with UriFormatException.
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("Base URL is required.", nameof(baseUrl));

            // Normalize: remove trailing slash to avoid //jsonrpc
            _baseUrl = baseUrl.TrimEnd('/');

            _jsonRpcEndpoint = new Uri(new Uri(_baseUrl + "/", UriKind.Absolute), "jsonrpc");
            _dbListEndpoint = new Uri(new Uri(_baseUrl + "/", UriKind.Absolute), "web/database/list");

            // With disposeHandler true, disposing this client also disposes the supplied handler,
            // so a handler passed in must not be needed by anything that outlives this instance.
            _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
            // The 30-second limit applies to each SendAsync, which by default also buffers the
            // response body; on expiry HttpClient throws a TaskCanceledException rather than one
            // of the messages built below.
            _http.Timeout = TimeSpan.FromSeconds(30);
            // Accept is cleared first so only application/json is advertised, and the User-Agent
            // set next is the same fixed value for every request.
            _http.DefaultRequestHeaders.Accept.Clear();
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("pelvonia.cad/1.0");
        }

        /// <summary>
        /// After this, any further call fails with ObjectDisposedException from the HttpClient.
        /// </summary>
        public void Dispose() => _http.Dispose();

        /// <summary>
        /// Lists database names and needs no credentials; entries that come back null or blank are
        /// dropped, so the list can be shorter than the server's array.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetDatabasesAsync(CancellationToken ct = default)
        {
            // This endpoint takes a bare call with empty params instead of the service/method/args
            // shape CallAsync builds, so the envelope is assembled here and sent straight to
            // PostRawAsync.
            var req = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "call",
                ["params"] = new JsonObject(),
                ["id"] = Interlocked.Increment(ref _nextId)
            };

            var envelope = await PostRawAsync(_dbListEndpoint, req, ct).ConfigureAwait(false);
            // Any result that is not a JSON array, including an envelope carrying only an error
            // block, becomes the exception CreateOdooException builds.
            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            var dbs = new List<string>(arr.Count);
            foreach (var n in arr)
            {
                // Entries are read one by one through GetStringOrNull, so a single odd element is
                // skipped instead of failing the whole list.
                var s = OdooJsonHelpers.GetStringOrNull(n);
                if (!string.IsNullOrWhiteSpace(s))
                    dbs.Add(s);
            }
            return dbs;
        }

        /// <summary>
        /// Calls the "common" service's login method and returns the numeric uid that the
        /// execute_kw methods below send with db and password; no session or cookie comes out of
        /// this call.
        /// </summary>
        public async Task<int> LoginAsync(string db, string username, string password, CancellationToken ct = default)
        {
            // db and username must be non-blank, but password is only checked for null, so an
            // empty password still reaches the server.
            if (string.IsNullOrWhiteSpace(db))
                throw new ArgumentException("Database is required.", nameof(db));
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username is required.", nameof(username));
            if (password is null)
                throw new ArgumentNullException(nameof(password));

            var args = new JsonArray { db, username, password };
            // The login args are positional and their order is fixed: db, username, password.
            var envelope = await CallAsync(service: "common", method: "login", args: args, ct: ct).ConfigureAwait(false);

            // A JSON null result is seen as a C# null node, so it also ends here;
            // CreateOdooException then reports that neither result nor error was found.
            if (envelope["result"] is not JsonNode result)
                throw CreateOdooException(envelope);

            // Typical: result is int uid, or false if wrong credentials.
            if (result is JsonValue jv)
            {
                // Wrong credentials come back as false; a numeric uid fails TryGetValue<bool>, so
                // this branch only fires on a boolean false.
                if (jv.TryGetValue<bool>(out var b) && b == false)
                    throw new InvalidOperationException("Login failed. Check database/username/password.");

                // A uid of 0 or below is treated like a failed login rather than returned.
                if (jv.TryGetValue<int>(out var uid))
                {
                    if (uid <= 0)
                        throw new InvalidOperationException("Login failed (uid=0). Check database/username/password.");
                    return uid;
                }
            }

            // Reached when result is true, a string, an array or an object; CreateOdooException
            // then reports the unexpected result type, for example resultType=JsonArray.
            throw CreateOdooException(envelope);
        }

        /// <summary>
        /// Authenticates against web/session/authenticate and returns a string of the form
        /// "session_id=&lt;value&gt;", ready for the Cookie header that GetGitAccessAsync and
        /// GitSyncAsync send. The Set-Cookie header is tried first and the JSON body second; the
        /// HTTP status is only used in the final error message.
        /// </summary>
        public async Task<string> GetSessionCookieAsync(string db, string username, string password, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(db))
                throw new ArgumentException("Database is required.", nameof(db));
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username is required.", nameof(username));
            if (password is null)
                throw new ArgumentNullException(nameof(password));

            // _baseUrl never ends with "/" after the constructor's TrimEnd, so one is always
            // appended here, which keeps any base path when the relative URI is resolved.
            var baseUri = new Uri(_baseUrl.EndsWith("/") ? _baseUrl : _baseUrl + "/");
            var uri = new Uri(baseUri, "web/session/authenticate");

            // Here db, login and password travel as named params, not as the positional args list
            // that CallAsync sends.
            var req = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "call",
                ["params"] = new JsonObject
                {
                    ["db"] = db,
                    ["login"] = username,
                    ["password"] = password
                },
                ["id"] = Interlocked.Increment(ref _nextId)
            };

            // Sent directly on _http instead of through PostRawAsync because PostRawAsync returns
            // only the parsed body, so the Set-Cookie response header would be lost, and it would
            // throw on HTML or non-2xx bodies before any cookie could be read.
            using var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Content = new StringContent(req.ToJsonString(), Encoding.UTF8, "application/json");

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            // The body is read before the headers are inspected so it is on hand both for the JSON
            // fallback and for the failure message.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 1) Preferred: Set-Cookie header
            var headerCookie = TryExtractSessionCookieFromHeaders(response);
            if (!string.IsNullOrWhiteSpace(headerCookie))
                return headerCookie;

            // 2) Fallback: session_id in the JSON body
            var session = TryExtractSessionCookieFromOdooAuthBody(body);
            if (!string.IsNullOrWhiteSpace(session))
                return session;

            // The failure message carries status, reason phrase, content type and a snippet of the
            // body from SafeSnippet with 240 as its limit argument.
            var contentType = response.Content.Headers.ContentType?.ToString() ?? "(none)";
            throw new InvalidOperationException(
                "Failed to get session cookie from Odoo authenticate response. " +
                $"baseUrl='{_baseUrl}' status={(int)response.StatusCode} {response.ReasonPhrase} content-type={contentType}. " +
                $"body-start={OdooJsonHelpers.SafeSnippet(body, 240)}");
        }

        /// <summary>
        /// Scans every Set-Cookie value and returns the first one holding "session_id=", cut down
        /// to "session_id=&lt;value&gt;". Example: "session_id=abc123; Path=/; HttpOnly" becomes
        /// "session_id=abc123". Attributes such as Path and HttpOnly are dropped because a Cookie
        /// request header only carries name=value pairs.
        /// </summary>
        private static string? TryExtractSessionCookieFromHeaders(HttpResponseMessage response)
        {
            if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
            {
                foreach (var cookie in cookies)
                {
                    // The plain Contains test skips unrelated cookies before the regex runs.
                    if (!cookie.Contains("session_id="))
                        continue;

                    // cookie format is like: "session_id=...; Path=/; HttpOnly"
                    var match = System.Text.RegularExpressions.Regex.Match(cookie, @"session_id=([^;]+)");
                    // The pattern needs at least one character after "=", so "session_id=;" does
                    // not match and the loop moves on to the next cookie.
                    if (match.Success)
                        return "session_id=" + match.Groups[1].Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns "session_id=&lt;id&gt;" when result.session_id in the body is a non-blank
        /// string, and null for blank bodies, other shapes or unparsable text.
        /// </summary>
        private static string? TryExtractSessionCookieFromOdooAuthBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;

            // Every exception is swallowed, not only JsonException, so a malformed body simply
            // yields null and GetSessionCookieAsync raises its own failure.
            try
            {
                // A body of "null" parses to a null node; the null-conditional chain below then
                // yields null instead of throwing.
                var node = JsonNode.Parse(body);
                // Expected shape:
                // { "result": { "session_id": "...", ... } }
                var sessionId =
                    OdooJsonHelpers.GetStringOrNull(node?["result"]?["session_id"]);

                if (!string.IsNullOrWhiteSpace(sessionId))
                    return "session_id=" + sessionId;
            }
            catch
            {
                // ignore parse errors; caller will throw later if both fallbacks fail
            }

            return null;
        }

        /// <summary>
        /// Reads id, name, login and email of one res.users record by id and deserializes it into
        /// OdooUserIdentity; returns null when the search finds no record.
        /// </summary>
        public async Task<OdooUserIdentity?> GetUserIdentityAsync(string db, int uid, string password, int userId, CancellationToken ct = default)
        {
            // ValidateCredentials is the shared precondition check on db, uid and password used by
            // the execute_kw methods.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (userId <= 0) throw new ArgumentOutOfRangeException(nameof(userId));

            // domain: [["id","=",userId]]
            var domain = new JsonArray
            {
                new JsonArray { "id", "=", userId }
            };

            // Only four columns are requested, and limit 1 suits a search on id, which matches at
            // most one record.
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray { "id", "name", "login", "email" },
                ["limit"] = 1
            };

            // execute_kw's positional layout is fixed: db, uid, password, model, method, a list of
            // positional method arguments, then kwargs. The domain is wrapped in one more array
            // because search_read takes the domain as its first positional argument; the other
            // execute_kw calls in this class follow the same layout.
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "res.users",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            var envelope = await CallAsync("object", "execute_kw", args, ct).ConfigureAwait(false);

            // A missing result or any non-array shape ends in CreateOdooException.
            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            if (arr.Count == 0)
                return null;

            var first = arr[0];
            // A JSON null element in the result array yields a C# null node here, treated like no
            // match.
            if (first is null) return null;

            // Default JsonSerializer options are used, so how fields such as "login" map onto
            // properties depends on OdooUserIdentity's own attributes.
            return JsonSerializer.Deserialize<OdooUserIdentity>(first.ToJsonString());
        }


        /// <summary>
        /// One entry read by GetComponentBoqAsync from a representation's target_components_json;
        /// Quantity stays 0 when the value could not be read.
        /// </summary>
        public sealed class ComponentBoqLine
        {
            public string ComponentName { get; set; } = "";
            public decimal Quantity { get; set; }
            public string? Unit { get; set; }
        }


        /// <summary>
        /// Result of CheckComponentNameAsync; FileName and FilePath are only filled when the
        /// matching representation's file was found in the first step's file map, and that method
        /// never sets IsTemporary to true.
        /// </summary>
        public sealed class ComponentNameCheckResult
        {
            public bool Exists { get; set; }
            public string? FileName { get; set; }
            public string? FilePath { get; set; }
            public bool IsTemporary { get; set; }
        }

        /// <summary>
        /// Check if a component name exists for this repository (name matching is performed on representations of active repository files).
        /// </summary>
        public async Task<ComponentNameCheckResult> CheckComponentNameAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            string componentName,
            CancellationToken ct = default)
        {
            // Two round trips: first the active files of the repository, then one representation
            // whose name equals the trimmed, upper-cased component name and whose file_id is among
            // those files. A match yields Exists true, with file name and path when the file is
            // known from the first step.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            // A non-positive repository id throws, while a blank name returns a plain not-found
            // result without contacting the server.
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));
            if (string.IsNullOrWhiteSpace(componentName))
                return new ComponentNameCheckResult { Exists = false };

            // Step 1: Find active files for this repository
            // domain: [["repository_id","=",repositoryId],["active","=",True]]
            var fileDomain = new JsonArray
            {
                new JsonArray { "repository_id", "=", repositoryId },
                new JsonArray { "active", "=", true }
            };

            // At most 100000 files are collected; files beyond that cap are left out of the id
            // list sent in the second step.
            var fileKwargs = new JsonObject
            {
                ["fields"] = new JsonArray { "id", "name", "path_to_file" },
                ["limit"] = 100000
            };

            var fileArgs = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.files",
                "search_read",
                new JsonArray { fileDomain },
                fileKwargs
            };

            // The first search uses the server's default context, so only the files the active
            // filter lets through are collected.
            var fileEnvelope = await CallAsync("object", "execute_kw", fileArgs, ct).ConfigureAwait(false);

            if (fileEnvelope["result"] is not JsonArray fileArr)
                throw CreateOdooException(fileEnvelope);
            // With no active files there is nothing to search, so the representation query is
            // skipped.
            if (fileArr.Count == 0)
                return new ComponentNameCheckResult { Exists = false };

            // fileIds keeps every valid id, while fileMap keeps only files with both a non-blank
            // name and path; a match in a file lacking either still reports Exists, just without
            // file details.
            var fileIds = new List<int>();
            var fileMap = new Dictionary<int, (string name, string path)>();
            foreach (var it in fileArr)
            {
                // Missing or unreadable ids fall back to 0 and are skipped on the next line.
                var fid = OdooJsonHelpers.GetInt(it?["id"], 0);
                if (fid <= 0) continue;
                fileIds.Add(fid);
                var fname = OdooJsonHelpers.GetStringOrNull(it?["name"]);
                var fpath = OdooJsonHelpers.GetStringOrNull(it?["path_to_file"]);
                if (!string.IsNullOrWhiteSpace(fname) && !string.IsNullOrWhiteSpace(fpath))
                    fileMap[fid] = (fname, fpath);
            }

            // Reached when every returned record had an id of 0 or below.
            if (fileIds.Count == 0)
                return new ComponentNameCheckResult { Exists = false };

            // Step 2: Find representations matching this component name (upper-cased) for those file IDs
            var repDomain = new JsonArray
            {
                new JsonArray { "file_id", "in", new JsonArray(fileIds.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray()) },
                new JsonArray { "name", "=", componentName.Trim().ToUpperInvariant() }
            };

            // The name is matched with the domain operator "=" against the trimmed, upper-cased
            // input, so " bolt " is sent as "BOLT", unlike the case-insensitive =ilike lookups
            // further down. Only one representation is fetched; if the name occurs in several
            // files, the first record the server returns decides the file reported.
            var repKwargs = new JsonObject
            {
                ["fields"] = new JsonArray { "id", "file_id" },
                ["limit"] = 1
            };

            var repArgs = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.component.representations",
                "search_read",
                new JsonArray { repDomain },
                repKwargs
            };

            var repEnvelope = await CallAsync("object", "execute_kw", repArgs, ct).ConfigureAwait(false);

            // Any result other than an array becomes the exception CreateOdooException builds.
            if (repEnvelope["result"] is not JsonArray repArr)
                throw CreateOdooException(repEnvelope);
            if (repArr.Count == 0)
                return new ComponentNameCheckResult { Exists = false };

            // file_id of a linked record comes back as [id, display name]; only index 0 is read,
            // and if file_id is not a non-empty array, fileId stays 0.
            var rep = repArr[0];
            int fileId = 0;

            // file_id is usually a [id, name] pair
            if (rep?["file_id"] is JsonArray fidArr && fidArr.Count > 0)
                fileId = OdooJsonHelpers.GetInt(fidArr[0], 0);

            // The file details come from the first step's map, so no third request is made.
            if (fileId > 0 && fileMap.TryGetValue(fileId, out var info))
            {
                return new ComponentNameCheckResult
                {
                    Exists = true,
                    FileName = info.name,
                    FilePath = info.path,
                    IsTemporary = false
                };
            }

            // A match whose file is missing from fileMap, or whose file_id could not be read, is
            // still reported as existing, without name or path.
            return new ComponentNameCheckResult { Exists = true };
        }

        /// <summary>
        /// Searches for components within a specific repository via Odoo's search_read method.
        /// </summary>
        public async Task<IReadOnlyList<PelvoniaRepositoryComponent>> SearchReadComponentsAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            CancellationToken ct = default)
        {
            // Returns all components of the repository, active and archived, mapped by hand rather
            // than through JsonSerializer so that rows with id 0 or below or a blank name are
            // skipped and unit_id's pair is reduced to its name.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryId <= 0) throw new ArgumentException("Repository ID must be positive.", nameof(repositoryId));

            // Build the domain (filter) for Odoo
            var domainArray = new JsonArray
            {
                new JsonArray { "repository_id", "=", repositoryId }
            };

            // Define fields to fetch
            var fieldsArray = new JsonArray 
            { 
                "id", 
                "name", 
                "active", 
                "component_revision_number", 
                "component_type", 
                "unit_id" 
            };

            // Build kwargs object
            var kwargs = new JsonObject
            {
                ["fields"] = fieldsArray,
                ["limit"] = 10000,
                ["context"] = new JsonObject { ["active_test"] = false } // archived components too
            };

            // Build arguments array for execute_kw
            var argsArray = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.component",
                "search_read",
                new JsonArray { domainArray },
                kwargs
            };

            // The result is read record by record below, so one malformed row does not stop the
            // others.
            var envelope = await CallAsync("object", "execute_kw", argsArray, ct).ConfigureAwait(false);

            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            // Capacity is the raw row count; skipped rows make the final list shorter.
            var components = new List<PelvoniaRepositoryComponent>(arr.Count);
            foreach (var item in arr)
            {
                // Entries that are not JSON objects are ignored.
                if (item is not JsonObject obj) continue;

                int id = OdooJsonHelpers.GetInt(obj["id"], 0);
                if (id <= 0) continue;

                string? name = OdooJsonHelpers.GetStringOrNull(obj["name"]);
                if (string.IsNullOrWhiteSpace(name)) continue;

                // A missing or unreadable active flag becomes false through GetBool's default
                // argument.
                bool active = OdooJsonHelpers.GetBool(obj["active"], false);
                // Revision number and type fall back to "", so this method never stores null in
                // those two properties.
                string revisionNumber = OdooJsonHelpers.GetStringOrNull(obj["component_revision_number"]) ?? "";
                string componentType = OdooJsonHelpers.GetStringOrNull(obj["component_type"]) ?? "";

                var comp = new PelvoniaRepositoryComponent
                {
                    Id = id,
                    Name = name,
                    Active = active,
                    ComponentRevisionNumber = revisionNumber,
                    ComponentType = componentType
                };

                // unit_id falls out as an array: [unit_id, "Unit Name"]
                if (obj["unit_id"] is JsonArray unitArr && unitArr.Count >= 2)
                {
                    // Index 1 holds the display name, for example [3, "Units"] gives "Units"; when
                    // unit_id is not an array of at least two elements, UnitName keeps whatever
                    // value PelvoniaRepositoryComponent starts with.
                    comp.UnitName = OdooJsonHelpers.GetStringOrNull(unitArr[1]);
                }

                components.Add(comp);
            }

            return components;
        }

        /// <summary>
        /// Finds a representation matching componentName case-insensitively whose file is active,
        /// of type dwg and in the repository, then loads that file through
        /// GetRepositoryFileByIdAsync. That is two round trips, and the result is null when either
        /// step finds nothing.
        /// </summary>
        public async Task<PelvoniaRepositoryFile?> GetActiveComponentRepresentationFileAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            string componentName,
            CancellationToken ct = default)
        {
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));

            // A null componentName is treated as empty and returns null instead of throwing;
            // surrounding spaces are removed before matching.
            componentName = (componentName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(componentName))
                return null;

            // =ilike with a pattern escaped by LikeLiteral compares the whole value
            // case-insensitively, and dotted names such as file_id.active filter on fields of the
            // linked file record.
            var domain = new JsonArray
            {
                new JsonArray { "name", "=ilike", LikeLiteral(componentName) },
                new JsonArray { "file_id.repository_id", "=", repositoryId },
                new JsonArray { "file_id.active", "=", true },
                new JsonArray { "file_id.file_type", "=", "dwg" }
            };

            // With limit 1, the first matching representation the server returns decides the file
            // when several match.
            var repKwargs = new JsonObject
            {
                ["fields"] = new JsonArray { "id", "file_id" },
                ["limit"] = 1
            };

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.component.representations",
                "search_read",
                new JsonArray { domain },
                repKwargs
            };

            // Any non-array result throws; an empty array means no representation matched.
            var env = await CallAsync("object", "execute_kw", args, ct).ConfigureAwait(false);

            if (env["result"] is not JsonArray arr)
                throw CreateOdooException(env);

            if (arr.Count == 0)
                return null;

            var rep = arr[0] as JsonObject;

            // file_id is read either as an [id, name] pair or, in the else branch, as a bare
            // integer; any other shape leaves fileId at 0 and the method returns null.
            int fileId = 0;

            // file_id comes back as [id, name] in Odoo
            if (rep?["file_id"] is JsonArray fidArr && fidArr.Count > 0)
                fileId = OdooJsonHelpers.GetInt(fidArr[0], 0);
            else if (rep?["file_id"] is JsonValue jv && jv.TryGetValue<int>(out var v))
                fileId = v;

            if (fileId <= 0)
                return null;

            // The follow-up lookup sends no context, so the file is read under the server's
            // default visibility.
            return await GetRepositoryFileByIdAsync(db, uid, password, fileId, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the lines stored as JSON text in target_components_json of the first active dwg
        /// representation matching the name. Empty, missing, non-array or unparsable data gives an
        /// empty list rather than an exception; transport errors and Odoo errors during the search
        /// still throw.
        /// </summary>
        public async Task<IReadOnlyList<ComponentBoqLine>> GetComponentBoqAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            string componentName,
            CancellationToken ct = default)
        {
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));

            // As in GetActiveComponentRepresentationFileAsync, a null name counts as empty and the
            // trimmed value is what gets matched.
            componentName = (componentName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(componentName))
                return Array.Empty<ComponentBoqLine>();

            // Find a representation whose file is active, DWG and belongs to this repository.
            var domain = new JsonArray
            {
                new JsonArray { "name", "=ilike", LikeLiteral(componentName) },
                new JsonArray { "file_id.repository_id", "=", repositoryId },
                new JsonArray { "file_id.active", "=", true },
                new JsonArray { "file_id.file_type", "=", "dwg" }
            };

            // Only target_components_json is needed; id comes along with it.
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray
                {
                    "id",
                    "target_components_json"
                },
                ["limit"] = 1
            };

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.component.representations",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            // The domain is the same as in GetActiveComponentRepresentationFileAsync, so both
            // methods pick representations by the same rules.
            var env = await CallAsync("object", "execute_kw", args, ct).ConfigureAwait(false);

            if (env["result"] is not JsonArray arr)
                throw CreateOdooException(env);

            if (arr.Count == 0)
                return Array.Empty<ComponentBoqLine>();

            // A result element that is not an object, such as JSON null, also gives an empty list.
            if (arr[0] is not JsonObject obj)
                return Array.Empty<ComponentBoqLine>();

            // The field holds JSON as a string, not nested JSON, so it is read as text and parsed
            // below; for example '[{"component_name":"BOLT","quantity":"4","unit":"pcs"}]'.
            var compsJson = OdooJsonHelpers.GetStringOrNull(obj["target_components_json"]);
            if (string.IsNullOrWhiteSpace(compsJson))
                return Array.Empty<ComponentBoqLine>();

            // Any exception inside this block, from parsing or from converting an extreme number,
            // discards the whole list rather than one entry; for example a quantity of 1e300 fails
            // the decimal read, and the cast from double then throws OverflowException.
            try
            {
                // Valid JSON that is not an array, such as an object or a number, also yields an
                // empty list.
                if (JsonNode.Parse(compsJson) is not JsonArray comps)
                    return Array.Empty<ComponentBoqLine>();

                var list = new List<ComponentBoqLine>();
                foreach (var it in comps)
                {
                    if (it is not JsonObject jo)
                        continue;

                    // Entries without a non-blank component_name are skipped; the unit may be
                    // null.
                    var cn = OdooJsonHelpers.GetStringOrNull(jo["component_name"]);
                    if (string.IsNullOrWhiteSpace(cn))
                        continue;

                    var unit = OdooJsonHelpers.GetStringOrNull(jo["unit"]);
                    // qty stays 0 when quantity is missing, null, boolean or an unparsable string.
                    decimal qty = 0m;

                    if (jo["quantity"] is JsonValue jv)
                    {
                        // Reads are tried in order: decimal, double, int, then a string parsed
                        // with the current culture's number format. A JSON number 2.5 is taken by
                        // the decimal branch, while the string "4" in the sample only passes the
                        // last branch and gives 4.
                        if (jv.TryGetValue<decimal>(out var dv)) qty = dv;
                        else if (jv.TryGetValue<double>(out var dbl)) qty = (decimal)dbl;
                        else if (jv.TryGetValue<int>(out var iv)) qty = iv;
                        else if (jv.TryGetValue<string>(out var sv) && decimal.TryParse(sv, out var parsed)) qty = parsed;
                    }

                    list.Add(new ComponentBoqLine
                    {
                        ComponentName = cn,
                        Quantity = qty,
                        Unit = unit
                    });
                }

                return list;
            }
            catch
            {
                return Array.Empty<ComponentBoqLine>();
            }
        }

        /// <summary>
        /// Gets repository files by searching pelvonia.repository.files where repository_id matches.
        /// </summary>
        public async Task<IReadOnlyList<PelvoniaRepositoryFile>> GetRepositoryFilesAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            bool activeOnly = true,
            CancellationToken ct = default)
        {
            // Lists the repository's files. With activeOnly true, the active filter and
            // active_test both keep only active files; with false, neither is present and archived
            // files come back too. All rows are deserialized into PelvoniaRepositoryFile in one
            // step.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));

            // Build domain filter: [["repository_id", "=", repositoryId]]
            var domain = new JsonArray();

            // Add repository filter
            domain.Add(new JsonArray { "repository_id", "=", repositoryId });

            // Add active filter if activeOnly is true
            if (activeOnly)
            {
                domain.Add(new JsonArray { "active", "=", true });
            }

            // Build kwargs for fields and limit
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray
                {
                    "name",
                    "path_to_file",
                    "file_type",
                    "active",
                    "create_date",
                    "file_attachment"
                },
                ["limit"] = 200000, // Large limit to get all files
                ["context"] = new JsonObject { ["active_test"] = activeOnly } // Odoo hides archived records unless told
            };

            // Build args for execute_kw
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.files",
                "search_read",
                new JsonArray { domain }, // domain as first argument
                kwargs // kwargs as second argument (fields, limit, etc.)
            };

            // Goes through CallAsync like every execute_kw call; any result other than an array
            // throws below.
            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            // Deserialize to list of PelvoniaRepositoryFile
            var files = JsonSerializer.Deserialize<List<PelvoniaRepositoryFile>>(arr.ToJsonString());

            if (files == null)
                throw new InvalidOperationException("Failed to deserialize repository files from Odoo response.");

            return files;
        }

        /// <summary>
        /// Gets a single repository file by ID.
        /// </summary>
        public async Task<PelvoniaRepositoryFile?> GetRepositoryFileByIdAsync(
            string db,
            int uid,
            string password,
            int fileId,
            CancellationToken ct = default)
        {
            // Loads one file by id with the same fields as GetRepositoryFilesAsync plus id. No
            // context is sent, so the server's default visibility applies and a record it hides
            // yields null rather than an error.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (fileId <= 0) throw new ArgumentOutOfRangeException(nameof(fileId));

            // Build domain: [["id", "=", fileId]]
            var domain = new JsonArray
            {
                new JsonArray { "id", "=", fileId }
            };

            // Build kwargs
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray
                {
                    "id",
                    "name",
                    "path_to_file",
                    "file_type",
                    "active",
                    "create_date",
                    "file_attachment"
                },
                ["limit"] = 1
            };

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.files",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            // An empty array means no visible record with that id.
            if (arr.Count == 0)
                return null;

            var files = JsonSerializer.Deserialize<List<PelvoniaRepositoryFile>>(arr.ToJsonString());
            // A deserialization that yields null gives null here instead of throwing, unlike
            // GetRepositoryFilesAsync.
            return files?.FirstOrDefault();
        }

        /// <summary>
        /// Gets attachments by their IDs.
        /// </summary>
        public async Task<IReadOnlyList<OdooAttachment>> GetAttachmentsAsync(
            string db,
            int uid,
            string password,
            IReadOnlyList<int> ids,
            CancellationToken ct = default)
        {
            // Reads name, datas and mimetype of the given attachment ids in one search_read; datas
            // holds the base64 content as CreateAttachmentAsync sends it.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            // An empty id list returns at once without contacting the server, while a null list
            // throws.
            if (ids.Count == 0) return Array.Empty<OdooAttachment>();

            // Build domain: [["id", "in", [ids]]]
            var idArray = new JsonArray();
            // Ids are copied as they are: duplicates stay and non-positive ids are not filtered.
            // The limit below equals ids.Count, so 3 ids give limit 3, enough for every distinct
            // record they name.
            foreach (var id in ids)
            {
                idArray.Add(id);
            }

            var domain = new JsonArray
            {
                new JsonArray { "id", "in", idArray }
            };

            // Build kwargs
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray
                {
                    "name",
                    "datas",
                    "mimetype"
                },
                ["limit"] = ids.Count
            };

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "ir.attachment",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // Ids with no matching record are simply missing from the result, and nothing here
            // reorders the records to follow the order of ids.
            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            return JsonSerializer.Deserialize<List<OdooAttachment>>(arr.ToJsonString()) 
                ?? throw new InvalidOperationException("Failed to deserialize attachments from Odoo response.");
        }

        /// <summary>
        /// Creates a repository file record.
        /// </summary>
        public async Task<int> CreateRepositoryFileAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            string pathToFile,
            string fileName,
            string fileType,
            CancellationToken ct = default)
        {
            // Creates one file record and returns its new id; no attachment is created or linked
            // here.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));

            // name and file_type are checked only for null, so empty strings pass through, and a
            // path that is empty or whitespace is stored as "/".
            var valObj = new JsonObject
            {
                ["repository_id"] = repositoryId,
                ["path_to_file"] = string.IsNullOrWhiteSpace(pathToFile) ? "/" : pathToFile, // Default to root path if empty
                ["name"] = fileName ?? throw new ArgumentException("File name is required.", nameof(fileName)),
                ["file_type"] = fileType ?? throw new ArgumentException("File type is required.", nameof(fileType))
            };

            // create takes a list of positional arguments whose first element is the values dict,
            // hence the single-element array.
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.files",
                "create",
                new JsonArray { valObj }
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // create returns the new record ID
            if (envelope["result"] is JsonValue jv && jv.TryGetValue<int>(out var fileId))
                return fileId;

            throw CreateOdooException(envelope);
        }

        /// <summary>
        /// Creates an attachment (ir.attachment) with base64 content.
        /// </summary>
        public async Task<int> CreateAttachmentAsync(
            string db,
            int uid,
            string password,
            string fileName,
            string base64Data,
            string mimeType,
            string resModel,
            int resId,
            CancellationToken ct = default)
        {
            // Creates a binary attachment tied to a record through res_model and res_id and
            // returns its id; base64Data must already be base64 text, since it is sent unchanged
            // in datas.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);

            // Each string argument is checked only for null; the throws sit inside the
            // initializer, so the first null in the order name, data, MIME type, model decides
            // which exception is raised.
            var valObj = new JsonObject
            {
                ["name"] = fileName ?? throw new ArgumentException("File name is required.", nameof(fileName)),
                ["type"] = "binary",
                ["datas"] = base64Data ?? throw new ArgumentException("Base64 data is required.", nameof(base64Data)),
                ["mimetype"] = mimeType ?? throw new ArgumentException("MIME type is required.", nameof(mimeType)),
                ["res_model"] = resModel ?? throw new ArgumentException("Resource model is required.", nameof(resModel)),
                ["res_id"] = resId
            };

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "ir.attachment",
                "create",
                new JsonArray { valObj }
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // Like CreateRepositoryFileAsync, only an integer result counts as success.
            if (envelope["result"] is JsonValue jv && jv.TryGetValue<int>(out var attachmentId))
                return attachmentId;

            throw CreateOdooException(envelope);
        }

        /// <summary>
        /// Links an attachment to a repository file.
        /// Updates the file_attachment field with [[6, 0, [attachment_id]]].
        /// </summary>
        public async Task LinkAttachmentToRepositoryFileAsync(
            string db,
            int uid,
            string password,
            int repositoryFileId,
            int attachmentId,
            CancellationToken ct = default)
        {
            // Sets a file's file_attachment field to exactly one attachment, taking ids like those
            // CreateRepositoryFileAsync and CreateAttachmentAsync return. Because command 6
            // replaces the whole set, attachments linked before are removed from this field; the
            // attachment records themselves are not deleted by this command.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryFileId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryFileId));
            if (attachmentId <= 0) throw new ArgumentOutOfRangeException(nameof(attachmentId));

            // Build the many2many command: [[6, 0, [attachment_id]]]
            // This sets the many2many field to contain only this attachment ID
            var fileAttachmentCommand = new JsonArray
            {
                new JsonArray
                {
                    6,  // Command 6 = set many2many to these IDs only
                    0,  // Reserved/legacy value (must always be 0)
                    new JsonArray { attachmentId }  // List of IDs to link
                }
            };

            // Only file_attachment is written; other fields of the file are left as they are.
            var valObj = new JsonObject
            {
                ["file_attachment"] = fileAttachmentCommand
            };

            // write takes [ids, values]; here the id list holds the single file id.
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.files",
                "write",
                new JsonArray { new JsonArray { repositoryFileId }, valObj }
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // write returns true on success
            if (envelope["result"] is JsonValue jv && jv.TryGetValue<bool>(out var success) && success)
                return;

            // A false result or any non-boolean one ends here; without an error block
            // CreateOdooException reports the result's type.
            throw CreateOdooException(envelope);
        }

        /// <summary>
        /// Sets one or many repository file records to inactive.
        /// </summary>
        public async Task DeactivateRepositoryFilesAsync(
            string db,
            int uid,
            string password,
            IReadOnlyList<int> repositoryFileIds,
            CancellationToken ct = default)
        {
            // Archives files by writing active = false to all given ids in one write call; a null
            // or empty list returns without any request. The records stay on the server, so
            // GetRepositoryFilesAsync with activeOnly false still lists them.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryFileIds == null || repositoryFileIds.Count == 0)
                return;

            var valObj = new JsonObject
            {
                ["active"] = false
            };

            // Ids are sent as given, without checks for duplicates or non-positive values.
            var ids = new JsonArray();
            foreach (var id in repositoryFileIds)
            {
                ids.Add(id);
            }

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repository.files",
                "write",
                new JsonArray { ids, valObj }
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // write returns true on success
            if (envelope["result"] is JsonValue jv && jv.TryGetValue<bool>(out var success) && success)
                return;

            // A false or non-boolean write result ends in CreateOdooException.
            throw CreateOdooException(envelope);
        }

        /// <summary>
        /// Authenticates with the session cookie, not uid and password; it posts to the
        /// repository's git-access controller and returns GitAccessInfo only when Success is true
        /// and both GitUrl and Token are non-blank.
        /// </summary>
        public async Task<GitAccessInfo> GetGitAccessAsync(int repositoryId, string sessionCookie, CancellationToken ct = default)
        {
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));
            if (string.IsNullOrWhiteSpace(sessionCookie)) throw new ArgumentException("Session cookie is required.", nameof(sessionCookie));

            // For repository 42 this is "/api/repository/42/git-access", appended to the base URL
            // by CallJsonControllerAsync.
            var endpoint = $"{ApiEndpointPrefix}/{repositoryId}/git-access";
            var access = await CallJsonControllerAsync<GitAccessInfo>(endpoint, sessionCookie, ct).ConfigureAwait(false);
            // The controller reports failure inside a successful JSON-RPC result through Success
            // and Error; Error becomes the exception message, with a generic text when it is
            // blank.
            if (!access.Success)
            {
                var err = access.Error;
                if (string.IsNullOrWhiteSpace(err)) err = "Failed to get git access from Odoo.";
                throw new InvalidOperationException(err);
            }
            // Success alone is not enough: both URL and token must be present before the result is
            // handed back.
            if (string.IsNullOrWhiteSpace(access.GitUrl) || string.IsNullOrWhiteSpace(access.Token))
                throw new InvalidOperationException("Odoo git-access response missing git_url/token.");
            return access;
        }

        /// <summary>
        /// The same cookie-based call against git-sync; only Success is checked, and no fields of
        /// the result are required.
        /// </summary>
        public async Task<GitSyncResult> GitSyncAsync(int repositoryId, string sessionCookie, CancellationToken ct = default)
        {
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));
            if (string.IsNullOrWhiteSpace(sessionCookie)) throw new ArgumentException("Session cookie is required.", nameof(sessionCookie));

            var endpoint = $"{ApiEndpointPrefix}/{repositoryId}/git-sync";
            var result = await CallJsonControllerAsync<GitSyncResult>(endpoint, sessionCookie, ct).ConfigureAwait(false);
            if (!result.Success)
            {
                var err = result.Error;
                if (string.IsNullOrWhiteSpace(err)) err = "Failed to sync from git in Odoo.";
                throw new InvalidOperationException(err);
            }
            return result;
        }

        /// <summary>
        /// Posts an empty-params JSON-RPC call to a controller path with the given Cookie header
        /// and deserializes result into T. It does not test the HTTP status or reject HTML by
        /// prefix the way PostRawAsync does; an HTML body fails in parsing below, with the status
        /// included in that message.
        /// </summary>
        private async Task<T> CallJsonControllerAsync<T>(string endpoint, string sessionCookie, CancellationToken ct) where T : class
        {
            // JSON controllers expect a JSON-RPC 2.0 envelope:
            //   { "jsonrpc": "2.0", "method": "call", "params": { ... } }
            var payload = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "call",
                ["params"] = new JsonObject(),
                ["id"] = Interlocked.Increment(ref _nextId)
            };

            var uri = new Uri(_baseUrl + endpoint);
            // The Cookie header set below belongs to this request only, so calls with different
            // sessions on the shared HttpClient do not pick up each other's cookie.
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
            };

            // Send the session as a plain Cookie header
            req.Headers.Add("Cookie", sessionCookie);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Parse JSON-RPC envelope
            JsonObject envelope;
            try
            {
                // Only JsonException is caught below; the "Expected JSON object" exception for
                // arrays, primitives or "null" propagates as is, without the body snippet.
                envelope = JsonNode.Parse(body) as JsonObject ?? throw new InvalidOperationException("Expected JSON object");
            }
            catch (JsonException jex)
            {
                throw new InvalidOperationException(
                    $"Invalid JSON from Odoo endpoint. endpoint={endpoint} status={(int)resp.StatusCode}. body-start={OdooJsonHelpers.SafeSnippet(body, 240)}",
                    jex);
            }

            // If Odoo returned a JSON-RPC error, surface it properly
            if (envelope["error"] is JsonObject err)
            {
                // Only error.message is used here; unlike CreateOdooException, data.arguments and
                // data.message are not consulted.
                var msg = OdooJsonHelpers.GetStringOrNull(err["message"]);
                if (string.IsNullOrWhiteSpace(msg))
                    msg = "Odoo JSON-RPC error";
                throw new InvalidOperationException($"{msg}. body-start={OdooJsonHelpers.SafeSnippet(body, 240)}");
            }

            // Success format: { "jsonrpc": "2.0", "id": N, "result": ... }
            if (envelope["result"] is not JsonObject resultObj)
            {
                // A result that is an array, a primitive or null is rejected; these controllers
                // must return an object.
                throw new InvalidOperationException(
                    $"Odoo response missing 'result'. endpoint={endpoint} body-start={OdooJsonHelpers.SafeSnippet(body, 240)}");
            }

            // Deserialize the result object (not the raw envelope).
            var parsed = JsonSerializer.Deserialize<T>(resultObj.ToJsonString());
            // Default JsonSerializer options are used, so the property mapping of T, such as for
            // git_url and token, comes from T's own attributes.
            if (parsed is null)
            {
                throw new InvalidOperationException(
                    $"Odoo response malformed. endpoint={endpoint} body-start={OdooJsonHelpers.SafeSnippet(body, 240)}");
            }

            return parsed;
        }
        /// <summary>
        /// Fetches all commission subcodes from the pelvonia.commission.subcodes table.
        /// </summary>
        /// <param name="db">Database name</param>
        /// <param name="uid">User ID</param>
        /// <param name="password">User password</param>
        /// <param name="activeOnly">If true, only returns active subcodes</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>List of commission subcodes</returns>
        public async Task<IReadOnlyList<PelvoniaCommissionSubcode>> GetSubcodesAsync(
            string db,
            int uid,
            string password,
            bool activeOnly = true,
            CancellationToken ct = default)
        {
            // Lists commission subcodes. With activeOnly false the domain stays empty, which
            // matches every record, and active_test false adds archived ones; rows are
            // deserialized into PelvoniaCommissionSubcode in one step.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);

            // Build domain filter
            var domain = new JsonArray();
            if (activeOnly)
            {
                domain.Add(new JsonArray { "active", "=", true });
            }

            // Build kwargs for fields
            var fieldsArray = new JsonArray
            {
                "name",
                "maincode",
                "code",
                "subcode",
                "code_description",
                "description",
                "active",
                "show_in_hr_tracking",
                "show_in_asset_works"
            };

            // At most 10000 subcodes are requested; rows beyond that are not returned.
            var kwargs = new JsonObject
            {
                ["fields"] = fieldsArray,
                ["limit"] = 10000, // Large limit to get all subcodes
                ["context"] = new JsonObject { ["active_test"] = activeOnly } // Odoo hides archived records unless told
            };

            // Build arguments array for execute_kw
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.commission.subcodes",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            // Deserialize to list of PelvoniaCommissionSubcode
            var subcodes = JsonSerializer.Deserialize<List<PelvoniaCommissionSubcode>>(arr.ToJsonString());
            
            if (subcodes == null)
                throw new InvalidOperationException("Failed to deserialize commission subcodes from Odoo response.");

            return subcodes;
        }

        /// <summary>
        /// Gets repositories from pelvonia.repostories, optionally only the active ones.
        /// </summary>
        public async Task<IReadOnlyList<PelvoniaRepository>> GetRepositoriesAsync(
            string db,
            int uid,
            string password,
            bool activeOnly = true,
            CancellationToken ct = default)
        {
            // These inline checks stand in for ValidateCredentials: db non-blank, uid positive,
            // password non-null. The filter and context then follow the same activeOnly scheme as
            // GetSubcodesAsync.
            if (string.IsNullOrWhiteSpace(db)) throw new ArgumentException("Database is required.", nameof(db));
            if (uid <= 0) throw new ArgumentOutOfRangeException(nameof(uid), "uid must be > 0.");
            if (password is null) throw new ArgumentNullException(nameof(password));

            // Build domain filter: [["active", "=", true]] if activeOnly
            var domain = new JsonArray();
            if (activeOnly)
            {
                domain.Add(new JsonArray { "active", "=", true });
            }

            // Build kwargs for fields
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray
                {
                    "active",
                    "repo_name",
                    "repository_full_name",
                    "subcode_id"
                },
                ["limit"] = 10000, // Large limit to get all repositories
                ["context"] = new JsonObject { ["active_test"] = activeOnly } // Odoo hides archived records unless told
            };

            // Build arguments array for execute_kw
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repostories",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // Any non-array result becomes the exception CreateOdooException builds.
            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            // Deserialize to list of PelvoniaRepository
            var repositories = JsonSerializer.Deserialize<List<PelvoniaRepository>>(arr.ToJsonString());
            
            if (repositories == null)
                throw new InvalidOperationException("Failed to deserialize repositories from Odoo response.");

            return repositories;
        }

        /// <summary>
        /// Gets a single repository by ID.
        /// </summary>
        public async Task<PelvoniaRepository?> GetRepositoryByIdAsync(
            string db,
            int uid,
            string password,
            int repositoryId,
            CancellationToken ct = default)
        {
            // Loads one repository by id in the same way GetRepositoryFileByIdAsync loads a file:
            // one row, no context, and null when nothing is found.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (repositoryId <= 0) throw new ArgumentOutOfRangeException(nameof(repositoryId));

            // Build domain: [["id", "=", repositoryId]]
            var domain = new JsonArray
            {
                new JsonArray { "id", "=", repositoryId }
            };

            // Build kwargs
            var kwargs = new JsonObject
            {
                ["fields"] = new JsonArray
                {
                    "id",
                    "active",
                    "repo_name",
                    "repository_full_name",
                    "subcode_id"
                },
                ["limit"] = 1
            };

            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repostories",
                "search_read",
                new JsonArray { domain },
                kwargs
            };

            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            if (envelope["result"] is not JsonArray arr)
                throw CreateOdooException(envelope);

            if (arr.Count == 0)
                return null;

            var first = arr[0];
            if (first is null) return null;

            // Default JsonSerializer options map the single record, including subcode_id, onto
            // PelvoniaRepository.
            return JsonSerializer.Deserialize<PelvoniaRepository>(first.ToJsonString());
        }

        /// <summary>
        /// Creates a new repository in pelvonia.repostories.
        /// </summary>
        public async Task<int> CreateRepositoryAsync(
            string db,
            int uid,
            string password,
            int subcodeId,
            string repoName,
            string description,
            CancellationToken ct = default)
        {
            // Creates an active repository under the given subcode and returns its id; a null or
            // blank description is left out of the values, so the server's default for that field
            // applies.
            OdooJsonHelpers.ValidateCredentials(db, uid, password);
            if (subcodeId <= 0) throw new ArgumentOutOfRangeException(nameof(subcodeId), "subcodeId must be > 0.");
            // The name is checked for blank here and trimmed before it is sent, so "  Repo  " is
            // stored as "Repo".
            if (string.IsNullOrWhiteSpace(repoName)) throw new ArgumentException("Repository name is required.", nameof(repoName));

            // Build values object
            var valObj = new JsonObject
            {
                ["subcode_id"] = subcodeId,
                ["repo_name"] = repoName.Trim(),
                ["active"] = true
            };

            // Add description if provided
            if (!string.IsNullOrWhiteSpace(description))
                valObj["description"] = description.Trim();

            // Build arguments array for execute_kw
            var args = new JsonArray
            {
                db,
                uid,
                password,
                "pelvonia.repostories",
                "create",
                new JsonArray { valObj }
            };

            // Only an integer result counts as the new id; anything else ends in
            // CreateOdooException.
            var envelope = await CallAsync(
                service: "object",
                method: "execute_kw",
                args: args,
                ct: ct).ConfigureAwait(false);

            // create returns the new record ID
            if (envelope["result"] is JsonValue jv && jv.TryGetValue<int>(out var repositoryId))
                return repositoryId;

            throw CreateOdooException(envelope);
        }

        /// <summary>
        /// Wraps a service, method and args triple in the /jsonrpc "call" envelope; it is used for
        /// "common" login and "object" execute_kw. The whole envelope comes back, so callers must
        /// check result themselves and turn bad shapes into exceptions with CreateOdooException.
        /// </summary>
        private async Task<JsonObject> CallAsync(
            string service,
            string method,
            JsonArray args,
            CancellationToken ct)
        {
            // args becomes a child of this payload; a JsonNode can have only one parent, so the
            // same args array cannot be placed into a second payload.
            var payload = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "call",
                ["params"] = new JsonObject
                {
                    ["service"] = service,
                    ["method"] = method,
                    ["args"] = args
                },
                ["id"] = Interlocked.Increment(ref _nextId)
            };

            return await PostRawAsync(_jsonRpcEndpoint, payload, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one JSON payload and returns the response body as a JsonObject; the checks run in
        /// a fixed order: empty body, HTML, HTTP status, JSON parse, object shape.
        /// </summary>
        private async Task<JsonObject> PostRawAsync(Uri endpoint, JsonObject payload, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var bodyStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var contentType = resp.Content?.Headers?.ContentType?.ToString() ?? "";

            // An empty or whitespace body fails first with HttpRequestException, before content
            // type or status are looked at.
            if (string.IsNullOrWhiteSpace(bodyStr))
                throw new HttpRequestException(
                    $"Empty HTTP response from Odoo. endpoint={endpoint} status={(int)resp.StatusCode} {resp.ReasonPhrase}");

            // HTML check
            if (bodyStr.TrimStart().StartsWith("<", StringComparison.OrdinalIgnoreCase))
            {
                // The HTML test comes before the status test, so an HTML page with a 4xx or 5xx
                // status is reported as HTML with the base-URL hint rather than as a plain HTTP
                // error. Any body whose first non-whitespace character is "<" counts, for example
                // "  <!DOCTYPE html>".
                throw new HttpRequestException(
                    $"Unexpected Odoo response: received HTML instead of JSON. " +
                    $"Check base URL '{_baseUrl}' and that the server is reachable. " +
                    $"endpoint={endpoint} status={(int)resp.StatusCode} {resp.ReasonPhrase} content-type={contentType}. " +
                    $"body-start={OdooJsonHelpers.SafeSnippet(bodyStr, 240)}");
            }

            // Non-2xx: still show body + content-type
            if (!resp.IsSuccessStatusCode)
            {
                // Non-2xx JSON bodies throw here even when they hold a JSON-RPC error block, so
                // CreateOdooException never sees those envelopes.
                throw new HttpRequestException(
                    $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} from Odoo. " +
                    $"endpoint={endpoint} content-type={contentType}. " +
                    $"body-start={OdooJsonHelpers.SafeSnippet(bodyStr, 240)}");
            }

            try
            {
                var parsed = JsonNode.Parse(bodyStr);
                // Valid JSON that is an array, primitive or null throws InvalidOperationException;
                // that is not a JsonException, so it passes through the catch below unchanged.
                if (parsed is not JsonObject obj)
                    throw new InvalidOperationException(
                        $"Unexpected Odoo JSON shape (expected object, got {parsed?.GetType().Name ?? "null"}). " +
                        $"body-start={OdooJsonHelpers.SafeSnippet(bodyStr, 240)}");

                // A 2xx envelope carrying "error" instead of "result" is returned like any other;
                // callers detect it by the shape of result.
                return obj;
            }
            catch (JsonException jex)
            {
                // Only real parse failures land here; the original JsonException is kept as the
                // inner exception.
                throw new InvalidOperationException(
                    $"Invalid JSON received from Odoo. endpoint={endpoint} content-type={contentType}. body-start={OdooJsonHelpers.SafeSnippet(bodyStr, 240)}",
                    jex);
            }
        }

        /// <summary>The name as an =ilike pattern that matches only itself (case-insensitive): its %, _ and \ are escaped.</summary>
        private static string LikeLiteral(string value) => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

        /// <summary>
        /// Builds, without throwing, the exception for an envelope whose result had the wrong
        /// shape; callers throw it. The message is error.message, overridden by data.arguments[0]
        /// when that is a non-blank string or an array starting with one, and finally by
        /// data.message when that is non-blank and different. data.debug becomes the message of the
        /// inner exception.
        /// </summary>
        private static Exception CreateOdooException(JsonObject envelope)
        {
            var errNode = envelope["error"] as JsonObject;
            // Without an error block the message can only describe what result held.
            if (errNode is null)
            {
                // no error, but result is wrong
                if (envelope["result"] is not null)
                {
                    // A result of [] gives "resultType=JsonArray"; a JSON null result is a C# null
                    // node and falls to the message on the next return instead.
                    var resultType = envelope["result"]?.GetType().Name ?? "null";
                    return new InvalidOperationException($"Unexpected Odoo result (resultType={resultType})");
                }

                return new InvalidOperationException($"Unexpected Odoo response (no 'result' and no 'error')");
            }

            var message = OdooJsonHelpers.GetStringOrNull(errNode["message"]);
            if (string.IsNullOrWhiteSpace(message))
                message = "Odoo JSON-RPC error";

            var data = errNode["data"] as JsonObject;
            string? debug = null;

            if (data is not null)
            {
                // arguments: ["<human message>"]
                if (data["arguments"] is JsonArray argsArr && argsArr.Count > 0)
                {
                    var a0 = argsArr[0];

                    // arguments[0] is usually a string
                    if (a0 is JsonValue jv && jv.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
                    {
                        // Example: error.message "Odoo Server Error", data.arguments ["Record not
                        // found"] and data.message "Record not found" give "Record not found"; had
                        // data.message been different and non-blank, it would have replaced the
                        // argument text.
                        message = s;
                    }
                    // Sometimes arguments[0] is a list/tuple-like; take first element if it's a string
                    else if (a0 is JsonArray inner && inner.Count > 0)
                    {
                        var s0 = OdooJsonHelpers.GetStringOrNull(inner[0]);
                        if (!string.IsNullOrWhiteSpace(s0))
                            message = s0;
                    }
                }

                // data.message is applied after arguments, so when both are set and differ,
                // data.message wins.
                var msg2 = OdooJsonHelpers.GetStringOrNull(data["message"]);
                if (!string.IsNullOrWhiteSpace(msg2) && msg2 != message)
                    message = msg2;

                debug = OdooJsonHelpers.GetStringOrNull(data["debug"]);
            }

            // The debug text goes into an inner exception so the outer message stays short while
            // the detail is still kept.
            if (!string.IsNullOrWhiteSpace(debug))
                return new InvalidOperationException(message, new Exception(debug));

            return new InvalidOperationException(message);
        }
    }
}
