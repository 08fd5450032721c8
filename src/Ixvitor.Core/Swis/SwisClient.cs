using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Maps;

namespace Ixvitor.Core.Swis;

/// <summary>
/// Talks to SolarWinds' JSON API (SWIS).
///
/// Everything SWIS does here is one HTTP call:
/// <list type="bullet">
/// <item><c>Query</c> - read rows with SWQL</item>
/// <item><c>&lt;entityUri&gt;</c> - change fields (POST) or delete the entity (DELETE)</item>
/// <item><c>Create/&lt;entityType&gt;</c> - add a row, returns its id</item>
/// </list>
///
/// Authentication is HTTP Basic with a SolarWinds login.
/// A server certificate that doesn't validate is accepted only when its
/// thumbprint was pinned - never silently.
/// </summary>
public sealed class SwisClient : ISwis, IDisposable
{
	private readonly HttpClient _http;
	private readonly string _baseUrl;
	private readonly AppLog _log;
	private const string Source = "SWIS";

	/// <summary>
	/// Used only for the probe query in ConnectAsync. Every other request gets RequestTimeout.
	/// </summary>
	private static readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);

	public string Host { get; }
	public int Port { get; }
	public string User { get; }

	/// <summary>
	/// Why writes to this server are currently refused, or null when they're
	/// open. Every write asks it first.
	/// </summary>
	public string? WritesBlockedBy { get; set; }

	/// <exception cref="SwisRequestException">If this connection must not write.</exception>
	private void EnsureWritable(string what)
	{
		// Null means writes are open. Any other value refuses.
		if (WritesBlockedBy is not { } reason)
			return;

		_log.Warning(Source, "Refused " + what + ": " + reason);
		// Thrown without a status code, so the 401 filter in ConnectAsync never matches a refused
		// write.
		throw new SwisRequestException(reason, null);
	}

	private SwisClient(HttpClient http, string host, int port, string user, AppLog log)
	{
		_http = http;
		_log = log;
		Host = host;
		Port = port;
		User = user;
		_baseUrl = $"https://{host}:{port}/SolarWinds/InformationService/v3/Json/";
	}

	/// <summary>Opens a connection and proves the login with one cheap query.</summary>
	/// <exception cref="SwisAuthException">The server refused the user name or password.</exception>
	public static async Task<SwisClient> ConnectAsync(ServerAddress address, string user, string password,
		string? certificateThumbprint = null, CancellationToken ct = default)
	{
		// Each request times itself; the client's own timeout would cut long queries short.
		var http = new HttpClient(CreateHandler(certificateThumbprint)) { Timeout = Timeout.InfiniteTimeSpan };
		// The Basic header is set once for every request. SignInToWebConsoleAsync later reads the
		// credentials back from it.
		http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
			Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password)));
		var client = new SwisClient(http, address.Host, address.Port, user, AppLog.Instance);
		try
		{
			// The probe query proves the login within the 30-second login timeout.
			await client.QueryAsync("SELECT TOP 1 NodeID FROM Orion.Nodes", null, ct, LoginTimeout);
			client._log.Info(Source, $"Signed in to {address} as {user}.");
			return client;
		}
		catch (SwisRequestException ex) when (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
		{
			// Disposed on every failure path. Only 401 becomes SwisAuthException; anything else is
			// rethrown unchanged.
			client.Dispose();
			throw new SwisAuthException($"{address.Host} refused the user name or password.");
		}
		catch
		{
			client.Dispose();
			throw;
		}
	}

	/// <summary>Signs in to the web console with this connection's credentials.
	/// The web client's writes are gated by this connection's WritesBlockedBy.</summary>
	public async Task<WebMapsClient> SignInToWebConsoleAsync(Uri console,
		string? trustedThumbprint = null, CancellationToken ct = default)
	{
		string? authorization = _http.DefaultRequestHeaders.Authorization?.Parameter;
		if (authorization == null)
			throw new WebSignInException("This connection has no credentials to sign in with.");

		// Split(':', 2) keeps later colons in the password: "u:p:q" gives "u" and "p:q".
		string[] credentials = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(authorization)).Split(':', 2);
		WebMapsClient web = await WebMapsClient.SignInAsync(console, credentials[0], credentials[1],
			trustedThumbprint, _log, ct);
		// The lambda reads the property on each call, so later changes here also gate the web
		// client.
		web.WritesBlockedBy = () => WritesBlockedBy;
		return web;
	}

	/// <summary>Accepts a certificate that validates, or one whose thumbprint was pinned.</summary>
	private static SocketsHttpHandler CreateHandler(string? trustedThumbprint) => new()
	{
		ConnectTimeout = TimeSpan.FromSeconds(10),
		SslOptions = new SslClientAuthenticationOptions
		{
			RemoteCertificateValidationCallback = (_, cert, _, errors) =>
				errors == SslPolicyErrors.None ||
				(trustedThumbprint != null && cert != null &&
				 string.Equals(new X509Certificate2(cert).Thumbprint, trustedThumbprint,
						StringComparison.OrdinalIgnoreCase)),
		}
	};

	// ---- Queries, updates, creates and deletes ------------------------

	/// <summary>
	/// Runs a SWQL query and returns the rows.
	///
	/// <paramref name="parameters"/> are passed through to SWIS rather than
	/// spliced into <paramref name="swql"/>, so values bound here are typed
	/// and correct without quoting.
	/// </summary>
	public Task<IReadOnlyList<JsonObject>> QueryAsync(string swql,
		IReadOnlyDictionary<string, object?>? parameters = null,
		CancellationToken ct = default) =>
		QueryAsync(swql, parameters, ct, timeout: RequestTimeout);

	private async Task<IReadOnlyList<JsonObject>> QueryAsync(string swql,
		IReadOnlyDictionary<string, object?>? parameters,
		CancellationToken ct, TimeSpan timeout)
	{
		// Keep the log readable: SWIS itself is happy with newlines, the log is not.
		string oneLine = string.Join(' ', swql.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
		// The full multi-line swql is still what gets sent.
		_log.Debug(Source, "SWQL: " + oneLine);

		// Parameters are always sent, as an empty object when none are given.
		JsonObject body = new()
		{
			["query"] = swql,
			["parameters"] = JsonSerializer.SerializeToNode(parameters ?? new Dictionary<string, object?>()),
		};

		string text = await SendAsync(HttpMethod.Post, _baseUrl + "Query", body, ct, timeout);
		JsonNode? root = JsonNode.Parse(text);
		JsonArray? results = root?["results"] as JsonArray;
		// A missing or non-array "results" gives an empty list, not an error.
		var rows = results?.OfType<JsonObject>().ToList() ?? [];

		_log.Debug(Source, $"  -> {rows.Count} row(s)");
		return rows;
	}

	/// <summary>Updates fields on an existing entity.</summary>
	public async Task UpdateAsync(string uri, IReadOnlyDictionary<string, object?> properties,
		CancellationToken ct = default)
	{
		// The check runs before logging and sending, so a refused write never reaches the server.
		EnsureWritable("UPDATE " + uri);

		_log.Info(Source, $"UPDATE {uri} (fields: {string.Join(", ", properties.Keys)})");
		await SendAsync(HttpMethod.Post, _baseUrl + uri,
			JsonSerializer.SerializeToNode(properties), ct, timeout: RequestTimeout);
	}

	/// <summary>Creates a new entity, returns its uri (id).</summary>
	public async Task<string> CreateAsync(string entity, IReadOnlyDictionary<string, object?> properties,
		CancellationToken ct = default)
	{
		EnsureWritable("CREATE " + entity);

		_log.Info(Source, $"CREATE {entity} (fields: {string.Join(", ", properties.Keys)})");
		string text = await SendAsync(HttpMethod.Post, _baseUrl + "Create/" + entity,
			JsonSerializer.SerializeToNode(properties), ct, timeout: RequestTimeout);
		// SWIS returns the id as a JSON string
		var node = JsonNode.Parse(text);
		// Parse returns null only for a JSON null body. A non-string JSON value throws from
		// GetValue.
		return node?.GetValue<string>() ?? text.Trim('"');
	}

	/// <summary>Deletes an entity.</summary>
	public async Task DeleteAsync(string uri, CancellationToken ct = default)
	{
		EnsureWritable("DELETE " + uri);

		_log.Info(Source, "DELETE " + uri);
		await SendAsync(HttpMethod.Delete, _baseUrl + uri, null, ct, timeout: RequestTimeout);
	}

	// ---- Low-level request / response handling ------------------------

	private async Task<string> SendAsync(HttpMethod method, string url, JsonNode? body, CancellationToken ct,
		TimeSpan timeout)
	{
		// Measures every request, including failures.
		using var span = Perf.Measure(Perf.Requests);
		// The linked source lets both the per-request timeout and the caller's token cancel.
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		cts.CancelAfter(timeout);

		using var request = new HttpRequestMessage(method, new Uri(url));
		if (body != null)
			request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

		HttpResponseMessage response;
		try
		{
			response = await _http.SendAsync(request, cts.Token);
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			_log.Error(Source, $"Timed out after {timeout.TotalSeconds:0}s talking to {Host}:{Port}");
			throw new SwisConnectionException(
				$"{Host}:{Port} didn't answer within {timeout.TotalSeconds:0} seconds.");
		}
		catch (HttpRequestException ex)
		{
			_log.Error(Source, $"Could not reach {Host}:{Port}: {ex.Message}");
			throw new SwisConnectionException(
				$"Could not reach {Host}:{Port}. Check the server name, port and network.", ex);
		}

		using (response)
		{
			// This read is outside the try above, so a timeout here surfaces as
			// OperationCanceledException, not SwisConnectionException.
			string text = await response.Content.ReadAsStringAsync(cts.Token);

			if (response.IsSuccessStatusCode)
				return text;

			int code = (int)response.StatusCode;
			// Prefers SWIS's JSON "Message", then the reason phrase, then fixed text.
			string message = ExtractMessage(text) ?? response.ReasonPhrase ?? "request failed";

			// 401 is normal (expired login, wrong credentials) and isn't an error in the app's own terms
			if (response.StatusCode != HttpStatusCode.Unauthorized)
				_log.Error(Source, $"HTTP {code}: {message}");

			// The status code is kept so callers can filter on it, as ConnectAsync does for 401.
			throw new SwisRequestException($"SolarWinds returned HTTP {code}: {message}", code);
		}
	}

	private static string? ExtractMessage(string text)
	{
		try
		{
			// A body that isn't JSON gives null and falls through to the reason phrase.
			return JsonNode.Parse(text)?["Message"]?.GetValue<string>();
		}
		catch (JsonException)
		{
			return null;
		}
	}

	public void Dispose() => _http.Dispose();
}

/// <summary>Wrong username or password.</summary>
public sealed class SwisAuthException(string message) : Exception(message);

/// <summary>Could not reach the server (wrong host, firewall, server down, ...).</summary>
public sealed class SwisConnectionException(string message, Exception? inner = null)
	: Exception(message, inner);

/// <summary>The server answered, but refused the request.</summary>
public sealed class SwisRequestException(string message, int? statusCode = null) : Exception(message)
{
	/// <summary>
	/// Null when the request never got a status, as for a refused write.
	/// </summary>
	public int? StatusCode { get; } = statusCode;
}
