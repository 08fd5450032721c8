// Stands in for a SolarWinds server: SWIS (its JSON API) over HTTPS with HTTP Basic, and the web console
// (WebConsole.cs) on a second port. Every answer comes from the app's demo network (DemoSwis): no data of its own.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixvitor.App.Services;
using Ixvitor.Core.Swis;

namespace SolarWinds;

/// <summary>The running stand-in: both servers on 127.0.0.1, their ports and the certificate they present.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private const string Api = "/SolarWinds/InformationService/v3/Json";

    private readonly WebApplication _swis, _console;

    private StandIn(WebApplication swis, WebApplication console, X509Certificate2 certificate)
    {
        _swis = swis;
        _console = console;
        Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; }
    public int SwisPort => PortOf(_swis);
    public int WebPort => PortOf(_console);

    /// <summary>Starts SWIS and the web console; port 0 takes a free one.</summary>
    public static async Task<StandIn> StartAsync(string user, string password, int swisPort = 17774, int webPort = 8443)
    {
        var demo = new DemoSwis();
        var certificate = MakeCertificate();
        var swis = Build(swisPort, certificate);
        MapSwis(swis, demo, user, password);
        var console = Build(webPort, certificate);
        WebConsole.Map(console, demo, user, password);
        await swis.StartAsync();
        await console.StartAsync();
        return new StandIn(swis, console, certificate);
    }

    public Task WaitForShutdownAsync() => _swis.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        foreach (var app in new[] { _swis, _console })
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
        Certificate.Dispose();
    }

    private static int PortOf(WebApplication app) => new Uri(app.Urls.First()).Port;

    /// <summary>Self-signed, for this machine's name, as a SolarWinds server makes its own: the sign-in reviews and pins it.</summary>
    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256); // quick to make, unlike RSA
        var request = new CertificateRequest("CN=" + Dns.GetHostName(), key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Read back from PFX so Windows' TLS can use the private key too.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    private static WebApplication Build(int port, X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        return builder.Build();
    }

    private static void MapSwis(WebApplication app, DemoSwis demo, string user, string password)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != expected)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"SolarWinds\"";
                await Error(context, StatusCodes.Status401Unauthorized, "The user name or password is incorrect.");
                return;
            }
            try { await next(context); }
            catch (Exception ex) when (ex is SwisRequestException or JsonException or KeyNotFoundException
                                          or InvalidCastException or InvalidOperationException)
            {
                await Error(context, StatusCodes.Status400BadRequest, ex.Message);
            }
        });

        app.MapPost(Api + "/Query", async (HttpContext context) =>
        {
            var body = await BodyAsync(context);
            // No parameters go to DemoSwis as null, as the app's own calls hand them.
            var parameters = body["parameters"] is JsonObject { Count: > 0 } given ? Parameters(given) : null;
            var rows = await demo.QueryAsync((string)body["query"]!, parameters);
            return Results.Text("{\"results\":[" + string.Join(",", rows.Select(r => r.ToJsonString())) + "]}", "application/json");
        });
        app.MapPost(Api + "/Create/{entity}", async (string entity, HttpContext context) =>
            Results.Json(await demo.CreateAsync(entity, Parameters(await BodyAsync(context)))));
        // An entity's uri (swis://...) is the rest of the path.
        app.MapPost(Api + "/{**uri}", async (HttpContext context) =>
        {
            await demo.UpdateAsync(UriOf(context), Parameters(await BodyAsync(context)));
            return Results.Ok();
        });
        app.MapDelete(Api + "/{**uri}", async (HttpContext context) =>
        {
            await demo.DeleteAsync(UriOf(context));
            return Results.Ok();
        });
    }

    private static string UriOf(HttpContext context) => context.Request.Path.Value![(Api.Length + 1)..];

    private static async Task<JsonObject> BodyAsync(HttpContext context) =>
        (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? [];

    /// <summary>JSON values as DemoSwis expects them: strings, numbers, booleans.</summary>
    private static Dictionary<string, object?> Parameters(JsonNode? node) =>
        (node as JsonObject ?? []).ToDictionary(p => p.Key, p => Value(p.Value));

    private static object? Value(JsonNode? value) => value?.GetValueKind() switch
    {
        null or JsonValueKind.Null => null,
        JsonValueKind.String => value.GetValue<string>(),
        JsonValueKind.True or JsonValueKind.False => value.GetValue<bool>(),
        JsonValueKind.Number => value.AsValue().TryGetValue(out int i) ? i
            : value.AsValue().TryGetValue(out long l) ? l : value.GetValue<double>(),
        _ => value.ToJsonString(),
    };

    /// <summary>SWIS reports a failure as {"Message": ...}.</summary>
    private static Task Error(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(new JsonObject { ["Message"] = message }.ToJsonString());
    }
}
