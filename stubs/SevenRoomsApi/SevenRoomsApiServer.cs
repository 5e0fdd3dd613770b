// Stand-in for the SevenRooms reservation API used by the plug-in's tests and example.
// It is written from the calls that src/Api/ApiClient.cs makes and keeps all state in memory.
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SevenRoomsApi;

public class SevenRoomsApiServer
{
    static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    // Seed fields that may be given relative to today: "+N", "-N" or "0" (days from today),
    // optionally followed by a time, e.g. "+1T19:30:00". Loading turns "+1" into today + 1 day
    // as yyyy-MM-dd, and "+1T19:30:00" into that date followed by the time.
    static readonly string[] RelativeDateFields = { "date", "arrival_time", "real_datetime_of_slot" };
    static readonly Regex RelativeDate = new(@"^([+-]?\d{1,4})(T.+)?$");

    readonly object _lock = new();
    readonly List<JsonObject> _reservations = new();              // insertion order
    readonly Dictionary<string, JsonObject> _baskets = new();     // last basket per check_number
    readonly Dictionary<string, DateTime> _tokens = new();        // token -> local expiry time
    readonly string _clientId, _clientSecret;
    WebApplication _app;

    SevenRoomsApiServer(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    /// <summary>Loads the seed, starts listening on http://127.0.0.1:{port} and returns once it listens.</summary>
    public static SevenRoomsApiServer Start(int port, string seedJsonFile, string clientId, string clientSecret)
    {
        var server = new SevenRoomsApiServer(clientId, clientSecret);
        var now = DateTimeOffset.Now.ToString("o");
        foreach (var node in JsonNode.Parse(File.ReadAllText(seedJsonFile)).AsArray())
        {
            var r = node.AsObject().DeepClone().AsObject();
            foreach (var field in RelativeDateFields)
                if (r[field] is JsonValue v && v.TryGetValue(out string s) && RelativeDate.Match(s) is { Success: true } m)
                    r[field] = DateTime.Today.AddDays(int.Parse(m.Groups[1].Value)).ToString("yyyy-MM-dd") + m.Groups[2].Value;
            r["updated"] ??= now;
            server._reservations.Add(r);
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        server._app = builder.Build();
        server.Map(server._app);
        server._app.StartAsync().GetAwaiter().GetResult();
        Console.WriteLine($"SevenRooms stand-in listening on http://127.0.0.1:{port}/ with {server._reservations.Count} reservations");
        return server;
    }

    /// <summary>Blocks until Ctrl+C or SIGTERM (ASP.NET's console lifetime catches them), then stops.</summary>
    public void WaitForShutdown()
    {
        _app.Lifetime.ApplicationStopping.WaitHandle.WaitOne();
        Stop();
    }

    public void Stop()
    {
        _app?.StopAsync().GetAwaiter().GetResult();
        _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _app = null;
    }

    /// <summary>A copy of the reservation, or null.</summary>
    public JsonObject GetReservation(string id)
    {
        lock (_lock) return Find(id)?.DeepClone().AsObject();
    }

    /// <summary>Adds or replaces a reservation by "id" and stamps "updated", as a change made on the site.</summary>
    public void PutReservation(JsonObject reservation)
    {
        var r = reservation.DeepClone().AsObject();
        var id = (string)r["id"];
        r["updated"] = DateTimeOffset.Now.ToString("o");
        lock (_lock)
        {
            var i = _reservations.FindIndex(x => (string)x["id"] == id);
            if (i >= 0) _reservations[i] = r; else _reservations.Add(r);
        }
        Console.WriteLine($"change: reservation {id} put by test, status {(string)r["status"]}");
    }

    /// <summary>A copy of the last basket posted for that check number, or null.</summary>
    public JsonObject GetBasket(string checkNumber)
    {
        lock (_lock) return _baskets.TryGetValue(checkNumber, out var b) ? b.DeepClone().AsObject() : null;
    }

    JsonObject Find(string id) => _reservations.FirstOrDefault(x => (string)x["id"] == id);

    static IResult Reply(int status, JsonNode data = null, string msg = null)
    {
        // Errors are written in the spaced form {"status": 401, "msg": "..."}, the shape whose "msg" the plug-in shows.
        if (msg != null) return Results.Text(ErrorBody(status, msg), "application/json", statusCode: status);
        var body = new JsonObject { ["status"] = status };
        if (data != null) body["data"] = data;
        return Results.Text(body.ToJsonString(JsonOut), "application/json", statusCode: status);
    }

    static string ErrorBody(int status, string msg) => $"{{\"status\": {status}, \"msg\": \"{msg}\"}}";

    static IResult NotFound() => Reply(404, msg: "Reservation not found");

    void Map(WebApplication app)
    {
        // One console line per request, and the token check for everything but /auth.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path != "/auth" && !TokenValid(ctx.Request.Headers.Authorization.ToString()))
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(ErrorBody(401, "Missing, unknown or expired token"));
            }
            else await next();
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
        });

        app.MapPost("/auth", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            if (form["client_id"] != _clientId || form["client_secret"] != _clientSecret)
                return Reply(401, msg: "Invalid client credentials");
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            var expires = DateTime.Now.AddHours(1);
            lock (_lock) _tokens[token] = expires;
            return Reply(200, new JsonObject
            {
                ["token"] = token,
                ["token_expiration_datetime"] = expires.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            });
        });

        app.MapGet("/reservations", (HttpRequest req) =>
        {
            var q = req.Query;
            int limit = int.TryParse(q["limit"], out var l) && l > 0 ? l : 50;
            int offset = int.TryParse(q["cursor"], out var c) && c > 0 ? c : 0;
            DateTimeOffset? since = null;
            if (!string.IsNullOrEmpty(q["updated_since"]))
            {
                // ApiClient writes the time unescaped, so a '+' of the offset arrives as a space.
                if (!DateTimeOffset.TryParse(q["updated_since"].ToString().Replace(' ', '+'), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var s))
                    return Reply(400, msg: "Invalid updated_since");
                since = s;
            }
            DateTime? from = ParseDay(q["from_date"]), to = ParseDay(q["to_date"]);
            JsonArray page;
            int? next;
            lock (_lock)
            {
                var found = _reservations.Where(r => (string)r["venue_id"] == q["venue_id"]).Where(r =>
                {
                    if (since != null) return DateTimeOffset.Parse((string)r["updated"], CultureInfo.InvariantCulture) > since;
                    var day = ParseDay((string)r["date"]);
                    return day != null && (from == null || day >= from) && (to == null || day <= to);
                }).ToList();
                page = new JsonArray(found.Skip(offset).Take(limit).Select(r => (JsonNode)r.DeepClone()).ToArray());
                next = offset + limit < found.Count ? offset + limit : null;
            }
            return Reply(200, new JsonObject { ["results"] = page, ["cursor"] = next });
        });

        app.MapGet("/reservations/{id}", (string id) =>
        {
            lock (_lock) return Find(id) is { } r ? Reply(200, r.DeepClone()) : NotFound();
        });

        app.MapPost("/reservations/{id}", async (string id, HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            lock (_lock)
            {
                if (Find(id) is not { } r) return NotFound();
                var change = $"change: reservation {id}";
                if (form.ContainsKey("status")) { r["status"] = form["status"].ToString(); change += $" status {r["status"]}"; }
                if (form.ContainsKey("check_numbers")) { r["check_numbers"] = form["check_numbers"].ToString(); change += $" check_numbers {r["check_numbers"]}"; }
                if (form.ContainsKey("table"))
                {
                    var tables = form["table"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    r["table_numbers"] = new JsonArray(tables.Select(t => (JsonNode)t).ToArray());
                    change += $" table_numbers {string.Join(",", tables)}";
                }
                r["updated"] = DateTimeOffset.Now.ToString("o");
                Console.WriteLine(change);
                return Reply(200, r.DeepClone());
            }
        });

        app.MapPost("/reservations/{id}/cancel", (string id) =>
        {
            lock (_lock)
            {
                if (Find(id) is not { } r) return NotFound();
                r["status"] = "CANCELED";
                r["updated"] = DateTimeOffset.Now.ToString("o");
                Console.WriteLine($"change: reservation {id} status CANCELED");
                return Reply(200, r.DeepClone());
            }
        });

        app.MapPost("/venues/{venue}/webhooks/{pos}/basket/updates", async (string venue, string pos, HttpRequest req) =>
        {
            JsonObject basket;
            try { basket = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { basket = null; }
            if (basket?["check_number"] is not JsonValue checkNode || !checkNode.TryGetValue(out string check))
                return Reply(400, msg: "Basket must be a JSON object with a check_number string");
            lock (_lock) _baskets[check] = basket;
            var items = basket["items"] is JsonArray a ? a.Count : 0;
            Console.WriteLine($"change: basket for check {check} total {basket["total"]?.ToJsonString()} items {items} table {(string)basket["table_no"]} (venue {venue}, pos {pos})");
            return Reply(200);
        });
    }

    bool TokenValid(string token)
    {
        lock (_lock) return token.Length > 0 && _tokens.TryGetValue(token, out var expires) && expires > DateTime.Now;
    }

    // A "date" may be yyyy-MM-dd or a date-time; only the calendar day as written counts.
    static DateTime? ParseDay(string s) =>
        s != null && s.Length >= 10 && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}
