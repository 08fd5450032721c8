using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixvitor.Core.Logging;

namespace Ixvitor.Core.Maps;

/// <summary>
/// Creates maps through the SolarWinds web console's own maps service.
///
/// Signs in with the ordinary forms login, the same as a browser would. If the
/// installed console doesn't offer the maps endpoints, creation fails with
/// MapCreateException.
/// </summary>
public sealed partial class WebMapsClient : IWebMaps, IDisposable
{
    /// <summary>
    /// Tag on every log line this client writes.
    /// </summary>
    private const string Source = "Web console";

    private readonly HttpClient _http;
    private readonly CookieContainer _cookies;
    private readonly Uri _base;
    private readonly AppLog _log;

    private WebMapsClient(HttpClient http, CookieContainer cookies, Uri baseUri, AppLog log)
    {
        _http = http;
        _cookies = cookies;
        _base = baseUri;
        _log = log;
    }

    /// <summary>
    /// Where this client talks to; surfaced in diagnostics.
    /// </summary>
    public Uri Address => _base;

    /// <summary>
    /// When the web console refuses writes right now, this returns the reason;
    /// map creation is then refused with that reason.
    /// </summary>
    public Func<string?>? WritesBlockedBy { get; set; }

    /// <summary>
    /// Signs in to the console at https://host:port/ with the given SolarWinds
    /// account. <paramref name="trustedThumbprint"/> is the one certificate
    /// accepted despite validation errors (name mismatch, unlisted CA); SolarWinds
    /// servers use a certificate for their own host name.
    /// <paramref name="handlerFactory"/> is a seam for tests: given the cookie
    /// jar the client will use, it returns the message handler to send requests
    /// through (null uses the normal network handler).
    /// </summary>
    public static async Task<WebMapsClient> SignInAsync(Uri console, string user, string password,
        string? trustedThumbprint = null, AppLog? log = null, CancellationToken ct = default,
        Func<CookieContainer, HttpMessageHandler>? handlerFactory = null)
    {
        log ??= AppLog.Instance;
        var baseUri = new Uri(console.GetLeftPart(UriPartial.Authority) + "/");
        var cookies = new CookieContainer();
        // A test handler replaces the whole network handler, so it gets the cookie jar but none of
        // the certificate or redirect settings.
        HttpMessageHandler handler = handlerFactory?.Invoke(cookies) ?? new SocketsHttpHandler
        {
            CookieContainer = cookies,
            UseCookies = true,
            AllowAutoRedirect = false, // we follow redirects ourselves so cookies land in the jar
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None ||
                    (trustedThumbprint is not null && cert is not null &&
                     string.Equals(new System.Security.Cryptography.X509Certificates.X509Certificate2(cert).Thumbprint,
                                   trustedThumbprint, StringComparison.OrdinalIgnoreCase)),
            },
        };
        // The 60 seconds bound each request, not the whole sign-in; a timeout becomes the
        // WebSignInException at the end of this method.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Ixvitor");

        var client = new WebMapsClient(http, cookies, baseUri, log);
        log.Info(Source, $"Signing in to the web console at {baseUri} as {user} (once).");

        // Every request below must complete inside the 60s client timeout. On timeout,
        // name what stalled and say what to do instead of retrying.
        var step = "loading the sign-in page";
        // Each Stage restarts the clock, so each debug line shows only the time since the previous
        // stage.
        var clock = Stopwatch.StartNew();
        void Stage(string what)
        {
            log.Debug(Source, $"{what} in {clock.ElapsedMilliseconds} ms.");
            clock.Restart();
        }
        try
        {
        // 1. Load the login page, keeping its hidden form fields (__VIEWSTATE,
        //    validation tokens, ...).
        var loginUri = new Uri(baseUri, "Orion/Login.aspx");
        string page;
        // GetStringAsync also throws HttpRequestException on a non-success status, so an error
        // page lands here too.
        try { page = await http.GetStringAsync(loginUri, ct); }
        catch (HttpRequestException ex)
        {
            throw new WebSignInException($"Couldn't reach the web console at {baseUri} ({ex.Message}). Check the address.");
        }
        Stage("Sign-in page loaded");

        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match m in Inputs().Matches(page))
        {
            var tag = m.Value;
            var name = Attr(tag, "name");
            if (name is null) continue;
            var type = Attr(tag, "type") ?? "text";
            // Only hidden inputs and the password-policy input are copied back; the username and
            // password are added separately below.
            if (type == "hidden" || name.EndsWith("PasswordPolicySettingsInput", StringComparison.Ordinal))
                fields.Add(new(name, System.Net.WebUtility.HtmlDecode(Attr(tag, "value") ?? "")));
        }
        // Username/password fields and the postback target are named by ASP.NET master pages.
        var userField = Names(page).FirstOrDefault(n => n.EndsWith("$Username", StringComparison.Ordinal));
        var passField = Names(page).FirstOrDefault(n => n.EndsWith("$Password", StringComparison.Ordinal));
        var loginButton = LoginButton().Match(page);
        var loginButtonName = loginButton.Success ? loginButton.Groups[1].Value : null;
        if (userField is null || passField is null || loginButtonName is null)
            throw new WebSignInException("The web console's sign-in page isn't one Ixvitor recognises (this SolarWinds version may sign in differently).");

        // Drop any existing postback fields first so the form carries exactly one __EVENTTARGET,
        // naming the login button.
        fields.RemoveAll(f => f.Key == "__EVENTTARGET" || f.Key == "__EVENTARGUMENT");
        fields.Add(new("__EVENTTARGET", loginButtonName));
        fields.Add(new("__EVENTARGUMENT", ""));
        fields.Add(new(userField, user));
        fields.Add(new(passField, password));

        // 2. Post the credentials; a successful sign-in answers with the auth cookie.
        step = "checking the sign-in";
        using var post = new HttpRequestMessage(HttpMethod.Post, loginUri)
        {
            Content = new FormUrlEncodedContent(fields),
        };
        post.Headers.Referrer = loginUri;
        using var response = await http.SendAsync(post, ct);
        Stage($"Sign-in answered {(int)response.StatusCode}");
        // Success needs both the .ASPXAUTH cookie and a 302, 303 or 307 whose Location doesn't
        // point back to Login.aspx; any other status, such as 200, counts as refused.
        var signedIn = cookies.GetCookies(baseUri).Any(c => c.Name.Equals(".ASPXAUTH", StringComparison.OrdinalIgnoreCase));
        if (!signedIn || response.StatusCode is not (HttpStatusCode.Found or HttpStatusCode.SeeOther
                                                    or HttpStatusCode.RedirectKeepVerb)
                      || response.Headers.Location is { } loc
                      && loc.ToString().Contains("Login.aspx", StringComparison.OrdinalIgnoreCase))
            throw new WebSignInException("The web console didn't accept the sign-in. It won't be retried; create the map in SolarWinds instead, or sign out of Ixvitor and back in to try again.");

        // 3. Warm-up: ask the maps service first, one light GET and no page render.
        //    Only when that or the XSRF token is missing does it fall back to
        //    following the sign-in redirect to the console's home page.
        step = "asking whether this account may manage maps";
        string? allowed = null;
        // A MapCreateException here only means the service didn't answer before the home page; it
        // is logged and asked again after the redirect. Other exceptions propagate.
        try { allowed = (await client.GetAsync("api2/maps/v1/metadata/allowOrionMapsManagement/", ct)).Trim(); }
        catch (MapCreateException ex) { log.Debug(Source, "Maps service before the home page: " + ex.Message); }
        Stage("Maps service answered");

        // The home page is visited only when the XSRF cookie is still missing or the first ask
        // failed.
        if (client.Xsrf() is null || allowed is null)
        {
            step = "loading the web console's home page";
            await client.FollowAsync(response.Headers.Location, ct);
            Stage("Home page loaded");
            step = "asking whether this account may manage maps";
            // ??= keeps an answer already received; a second failure propagates as
            // MapCreateException, not WebSignInException.
            allowed ??= (await client.GetAsync("api2/maps/v1/metadata/allowOrionMapsManagement/", ct)).Trim();
        }
        if (client.Xsrf() is null)
            throw new WebSignInException("Signed in, but the web console didn't provide its security token.");

        // Only a literal "false" refuses; any other text counts as allowed. allowed can't be null
        // here, because the branch above either assigns it or throws.
        if (allowed.Equals("false", StringComparison.OrdinalIgnoreCase))
            throw new WebSignInException($"The account {user} isn't allowed to manage maps in SolarWinds (Allow Orion Maps management is off for it).");

        log.Success(Source, "Signed in to the web console.");
        return client;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // With ct not cancelled, the TaskCanceledException comes from the client timeout; step
            // names the stage that was running.
            throw new WebSignInException(
                $"The web console at {baseUri} didn't answer within {http.Timeout.TotalSeconds:0} seconds while {step}. " +
                "It may still be starting up. Sign-in won't be retried this session; create the map in SolarWinds " +
                "instead, or sign out of Ixvitor and back in to try again later.");
        }
    }

    public async Task<bool> NameTakenAsync(string name, CancellationToken ct = default)
    {
        // The name goes into the query string, so it is escaped. The console answers "true" when
        // the name is taken.
        var body = await GetAsync($"api2/maps/v1/projects/validate?displayName={Uri.EscapeDataString(name)}", ct);
        // Anything other than "true" in any case, including an empty body, counts as free.
        return body.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<string> CreateProjectAsync(string projectId, string name, CancellationToken ct = default)
    {
        // Refuse rather than create a map while the web console won't take writes.
        if (WritesBlockedBy?.Invoke() is { } blocked)
        {
            _log.Warning(Source, $"Refused to create map \"{name}\": {blocked}");
            throw new MapCreateException(blocked);
        }

        // 'graphDefinition' is sent populated so the new map comes up with its graph.
        var payload = new JsonObject
        {
            ["id"] = projectId,
            ["displayName"] = name,
            ["data"] = DefaultData().ToJsonString(),
            ["graphDefinition"] = DefaultGraph(projectId),
            ["assetIds"] = new JsonArray(),
            ["trackHistory"] = false,
            ["publicVisibility"] = false,
            ["containerDefinition"] = new JsonObject { ["rollUpMethod"] = "Mixed" },
        };

        // In the payload, 'data' is sent as a JSON string, while 'graphDefinition' stays a nested
        // object.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "api2/maps/v1/projects/"))
        {
            Content = new StringContent(payload.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
        };
        // Adds the XSRF header that writes need. Without the token cookie the header is left off.
        AddApiHeaders(request);
        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new MapCreateException($"The web console refused to create the map (HTTP {(int)response.StatusCode}: {Short(body)}).");

        // A non-JSON body throws from Parse. A missing or empty containerOpid is refused just
        // below.
        var opid = (JsonNode.Parse(body) as JsonObject)?["containerOpid"]?.GetValue<string>();
        if (string.IsNullOrEmpty(opid))
            throw new MapCreateException("The web console answered, but without the new map's id.");

        _log.Success(Source, $"Created map \"{name}\" ({projectId}, {opid}).");
        // Non-empty here after the check above.
        return opid!;
    }

    /// <summary>
    /// Project skeleton modelled on the console's own new-map payload: version,
    /// per-type edge rules (all enabled) and a viewport grid.
    /// </summary>
    public static JsonObject DefaultData()
    {
        // Every rule starts enabled, with empty id and hide lists and an empty filter; type
        // numbers are passed through as given.
        static JsonObject Rule(string name, string group, int type) => new()
        {
            ["opids"] = new JsonArray(),
            ["filter"] = "",
            ["hideEdgeIds"] = new JsonArray(),
            ["displayName"] = name,
            ["enabled"] = true,
            ["propertiesGroup"] = group, // a topology type, or "default" for the other types
            ["type"] = type,
        };
        var rules = new JsonArray(
            Rule("Application Dependencies", "default", 3),
            Rule("Dependency", "default", 4),
            Rule("Member of (e.g. a Group)", "default", 2),
            Rule("Auto-Generated Connections", "Topology", 1),
            Rule("Manually-Created Connections", "Topology", 0));
        // Only the two Topology rules get the extra propertyGroupName key.
        foreach (var rule in rules.OfType<JsonObject>().Where(r => (string?)r["propertiesGroup"] == "Topology"))
            rule["propertyGroupName"] = "Topology";

        // Each call makes fresh id and rootId GUIDs, so two calls never share ids; rootId is a
        // GUID prefixed with "_".
        return new JsonObject
        {
            ["version"] = "4.2.0",
            ["id"] = Guid.NewGuid().ToString(),
            ["superId"] = "",
            ["rootId"] = "_" + Guid.NewGuid(),
            ["ownerId"] = "",
            ["displayName"] = "",
            ["iconId"] = "",
            ["modelUri"] = "",
            ["modelPath"] = "",
            ["modelAutoRefresh"] = false,
            ["modelAutoRefreshInterval"] = 0,
            ["elementStencil"] = new JsonObject
            {
                ["transform"] = new JsonObject
                {
                    ["position"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["z"] = 0 },
                    ["scale"] = new JsonObject { ["x"] = 1, ["y"] = 1 },
                    ["rotation"] = 0,
                },
            },
            ["children"] = new JsonArray(),
            ["theme"] = new JsonObject { ["paletteType"] = "PaletteType.light", ["type"] = "ThemeType.default" },
            ["mapGrid"] = new JsonObject { ["snapToGrid"] = true, ["showGrid"] = false, ["gridSize"] = MapData.GridSize },
            ["addDynamicLinksByType"] = new JsonObject
            {
                ["addDependency"] = true, ["addL2"] = true, ["addL3"] = true, ["addAdm"] = true,
            },
            ["metricsPillVisibility"] = "always",
            ["globalEdgeRules"] = rules,
            ["hideAllEdges"] = false,
            ["trackHistory"] = false,
        };
    }

    /// <summary>
    /// The nested graph the console displays the map from: the same per-type edge
    /// rules as the top-level data plus the default wireless heat-map and
    /// connection-hiding fields.
    /// </summary>
    public static JsonObject DefaultGraph(string projectId)
    {
        // A separate DefaultData call, so these edge rules are a copy apart from the payload's
        // data. DeepClone is needed because a JsonNode can have only one parent.
        var data = DefaultData();
        return new JsonObject
        {
            ["lines"] = new JsonArray(),
            ["nodeRules"] = new JsonArray(),
            ["edgeRules"] = data["globalEdgeRules"]!.DeepClone(),
            ["edgeProperties"] = new JsonObject(),
            ["projectId"] = projectId,
            ["wirelessHeatMapDefinition"] = new JsonObject
            {
                ["opid"] = null, ["rawScale"] = 0, ["scalePosition"] = null,
            },
            ["hiddenAutogeneratedConnections"] = new JsonArray(),
            ["globallyHiddenConnections"] = new JsonArray(),
        };
    }

    // MARK: HTTP plumbing

    /// Antiforgery token: the console's cookie, sent back as a header on every write.
    private string? Xsrf()
    {
        // The jar is read on every call, so a token a later response sets is picked up.
        var cookie = _cookies.GetCookies(_base).Cast<Cookie>()
            .FirstOrDefault(c => c.Name.Equals("XSRF-TOKEN", StringComparison.OrdinalIgnoreCase));
        // The cookie value is URL-escaped in the jar and is unescaped before being sent back as a
        // header.
        return cookie is null ? null : Uri.UnescapeDataString(cookie.Value);
    }

    private void AddApiHeaders(HttpRequestMessage request)
    {
        request.Headers.Accept.ParseAdd("application/json");
        // Referer and Origin match the console's map editor page.
        request.Headers.Referrer = new Uri(_base, "apps/maps/editor?projectType=map");
        request.Headers.TryAddWithoutValidation("Origin", _base.GetLeftPart(UriPartial.Authority));
        var xsrf = Xsrf();
        if (xsrf is not null)
            request.Headers.TryAddWithoutValidation("X-XSRF-TOKEN", xsrf);
    }

    private async Task<string> GetAsync(string relative, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, relative));
        AddApiHeaders(request);
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // A 5xx answer means the console's maps service itself is failing, not this call.
        if ((int)response.StatusCode >= 500)
            throw new MapCreateException(
                $"The web console's maps service isn't working right now (HTTP {(int)response.StatusCode} for {relative.Split('?')[0]}). " +
                "Check that Maps opens in the SolarWinds web console; if it doesn't, the problem is in SolarWinds.");
        // Other non-success codes. The query string is cut from the message so escaped names stay
        // out of it.
        if (!response.IsSuccessStatusCode)
            throw new MapCreateException($"The web console answered HTTP {(int)response.StatusCode} for {relative.Split('?')[0]}.");
        return text;
    }

    /// <summary>
    /// Visits the redirect chain the console's own sign-in ends with (setting the
    /// console's cookies), at most five hops. Relative locations resolve against
    /// the console's base address.
    /// </summary>
    private async Task FollowAsync(Uri? location, CancellationToken ct)
    {
        var hops = 0;
        // hops++ < 5 allows at most five requests; a redirect still pending after the fifth is
        // dropped.
        while (location is not null && hops++ < 5)
        {
            // Relative locations resolve against _base, not against the previous hop.
            using var response = await _http.GetAsync(location.IsAbsoluteUri ? location : new Uri(_base, location), ct);
            // Any non-3xx answer ends the chain. Its body is never read.
            location = (int)response.StatusCode is >= 300 and < 400 ? response.Headers.Location : null;
        }
    }

    /// <summary>
    /// Caps error text at 200 characters: a 250-character body becomes its first 200 plus "…".
    /// </summary>
    private static string Short(string s) => s.Length <= 200 ? s : s[..200] + "…";

    private static string? Attr(string tag, string name)
    {
        // Matches double-quoted values only and returns the first match; single-quoted or unquoted
        // attributes give null.
        var m = Regex.Match(tag, name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Rescans the whole page on each call.
    /// </summary>
    private static IEnumerable<string> Names(string html) =>
        Inputs().Matches(html).Select(m => Attr(m.Value, "name")).OfType<string>();

    [GeneratedRegex("<input[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Inputs();

    /// <summary>
    /// The button name is read from the HTML-encoded postback script; the capture stops at the
    /// first '&amp;' and must end in LoginButton.
    /// </summary>
    [GeneratedRegex(@"WebForm_PostBackOptions\(&quot;([^&]+LoginButton)&quot;")]
    private static partial Regex LoginButton();

    /// <summary>
    /// HttpClient built from a handler also disposes that handler.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
