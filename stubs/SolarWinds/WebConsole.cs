// Stands in for the SolarWinds web console: the forms sign-in (Orion/Login.aspx) and the maps service
// (api2/maps/v1) that WebMapsClient calls. Maps it creates go into the demo network, so SWIS lists them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ixvitor.App.Services;

namespace SolarWinds;

internal static class WebConsole
{
    private const string Field = "ctl00$BodyContent$";

    public static void Map(WebApplication app, DemoSwis demo, string user, string password)
    {
        var signedIn = new ConcurrentDictionary<string, string>(); // .ASPXAUTH → its XSRF token

        app.MapGet("/Orion/Login.aspx", () => Results.Content(LoginPage(null), "text/html"));
        app.MapPost("/Orion/Login.aspx", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (form["__VIEWSTATE"].Count == 0 || form["__EVENTTARGET"] != Field + "LoginButton"
                || form[Field + "Username"] != user || form[Field + "Password"] != password)
                return Results.Content(LoginPage("Invalid username or password."), "text/html");

            string auth = Token(), xsrf = Token();
            signedIn[auth] = xsrf;
            context.Response.Cookies.Append(".ASPXAUTH", auth, new CookieOptions { Secure = true, HttpOnly = true });
            context.Response.Cookies.Append("XSRF-TOKEN", xsrf, new CookieOptions { Secure = true });
            return Results.Redirect("/Orion/SummaryView.aspx");
        });

        // The maps service takes the sign-in cookie, and on writes the XSRF token as a header.
        var maps = app.MapGroup("/api2/maps/v1").AddEndpointFilter(async (call, next) =>
        {
            var request = call.HttpContext.Request;
            if (request.Cookies[".ASPXAUTH"] is not { } auth || !signedIn.TryGetValue(auth, out var xsrf))
                return Results.Unauthorized();
            if (HttpMethods.IsPost(request.Method) && request.Headers["X-XSRF-TOKEN"] != xsrf)
                return Results.BadRequest("The XSRF token is missing or wrong.");
            return await next(call);
        });

        maps.MapGet("/metadata/allowOrionMapsManagement/", async () =>
        {
            var account = (await demo.QueryAsync("SELECT AllowOrionMapsManagement FROM Orion.Accounts"))[0];
            return (bool?)account["AllowOrionMapsManagement"] == true ? "true" : "false";
        });
        maps.MapGet("/projects/validate", async (string displayName) =>
            (await demo.QueryAsync("SELECT DisplayName FROM Orion.Maps.Graphs"))
                .Any(g => string.Equals((string?)g["DisplayName"], displayName, StringComparison.OrdinalIgnoreCase)) ? "true" : "false");
        maps.MapPost("/projects/", async (HttpContext context) =>
        {
            var project = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
            var id = (string)project["id"]!;
            var graph = await demo.CreateAsync("Orion.Maps.Graphs", new Dictionary<string, object?>
            {
                ["DisplayName"] = (string?)project["displayName"],
                ["ProjectID"] = id,
            });
            await demo.CreateAsync("Orion.Maps.Projects", new Dictionary<string, object?>
            {
                ["ProjectID"] = id,
                ["Data"] = (string?)project["data"],
                ["GraphDefinition"] = project["graphDefinition"]?.ToJsonString(),
            });
            var opid = "0_Orion.Maps.Graphs_" + graph[(graph.LastIndexOf('=') + 1)..];
            return Results.Text(new JsonObject { ["containerOpid"] = opid }.ToJsonString(), "application/json");
        });
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>The ASP.NET WebForms sign-in page, with the field and button names a real console's master page gives them.</summary>
    private static string LoginPage(string? problem) => $"""
        <html><body><form method="post" action="./Login.aspx">
        <input type="hidden" name="__VIEWSTATE" id="__VIEWSTATE" value="{Token()}" />
        <input type="hidden" name="__EVENTTARGET" id="__EVENTTARGET" value="" />
        <input type="hidden" name="__EVENTARGUMENT" id="__EVENTARGUMENT" value="" />
        <p>{problem}</p>
        <input name="{Field}Username" type="text" />
        <input name="{Field}Password" type="password" />
        <a href="javascript:WebForm_DoPostBackWithOptions(new WebForm_PostBackOptions(&quot;{Field}LoginButton&quot;, &quot;&quot;, true, &quot;&quot;, &quot;&quot;, false, true))">Log in</a>
        </form></body></html>
        """;
}
