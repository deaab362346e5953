/*
 * Serves GoTrue-style token, logout and user endpoints, and dispatches edge-function calls to the
 * handlers that areas registered, checking the apikey or the caller and each handler's anonymous
 * flag before running it.
 */
using System.Text.Json.Nodes;

namespace ZalvoVo.Backend;

/// <summary>
/// <c>/auth/v1</c> (GoTrue style: token, logout, user) and <c>/functions/v1/&lt;name&gt;</c>
/// (brokers dispatching on <c>action</c>, and plain functions), both from the <see cref="Registry"/>.
/// </summary>
internal sealed class Routes(StandIn stand)
{
    private Auth Auth => stand.Auth;

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/auth/v1/token", (Delegate)Token);
        app.MapPost("/auth/v1/logout", (Delegate)Logout);
        app.MapGet("/auth/v1/user", (Delegate)GetUser);
        app.MapPut("/auth/v1/user", (Delegate)PutUser);
        app.MapPost("/functions/v1/{name}", (Delegate)Function);
    }

    private static IResult Grant(string description)
        => Json.Result(new { error = "invalid_grant", error_description = description }, 400);

    private static IResult Unauthorised(string error) => Json.Result(new { error, message = error }, 401);

    // ----- auth ----------------------------------------------------------------------------

    private async Task<IResult> Token(HttpContext http)
    {
        // Only the apikey counts here: the bearer may be a token that has run out.
        if (http.Request.Headers["apikey"].FirstOrDefault() != Auth.AnonKey) return Unauthorised("Invalid API key");
        var body = await Json.ReadBody(http.Request) as JsonObject ?? new JsonObject();
        switch ((string?)http.Request.Query["grant_type"])
        {
            case "password":
                var user = Auth.CheckPassword(Store.Text(body["email"]), Store.Text(body["password"]));
                if (user is null) return Grant("Invalid login credentials");
                return Json.Result(Auth.IssueSession(Store.Text(user["id"])!));
            case "refresh_token":
                return Auth.Refresh(Store.Text(body["refresh_token"])) is { } session
                    ? Json.Result(session)
                    : Grant("Invalid Refresh Token: Refresh Token Not Found");
            // Only the password and refresh_token grants exist in this stub; GoTrue also accepts
            // other grant types, such as pkce and id_token.
            default:
                return Json.Result(new { error = "unsupported_grant_type", error_description = "unsupported grant_type" }, 400);
        }
    }

    private IResult Logout(HttpContext http)
    {
        // An access token that has just run out still signs its own session out.
        var key = http.Request.Headers["apikey"].FirstOrDefault();
        if (key != Auth.AnonKey) return Unauthorised("Invalid API key");
        var header = http.Request.Headers.Authorization.FirstOrDefault() ?? "";
        var (caller, error) = Auth.Check(header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null, allowExpired: true);
        if (caller is null || caller.IsAnon) return Unauthorised(error ?? "sign in first");
        Auth.Logout(caller, (string?)http.Request.Query["scope"] ?? "global");
        return Results.StatusCode(204);
    }

    private IResult? User(HttpContext http, out JsonObject row)
    {
        row = null!;
        var (caller, error) = stand.Authenticate(http);
        if (caller is null || caller.IsAnon) return Unauthorised(error ?? "sign in first");
        if (Auth.UserById(caller.UserId) is not { } u) return Json.Result(new { error = "user not found" }, 404);
        row = u;
        return null;
    }

    private IResult GetUser(HttpContext http)
        => User(http, out var row) ?? Json.Result(Auth.UserJson(row));

    /// <summary><c>{email?, password?, data?}</c>: changes the signed-in user's credentials or metadata.</summary>
    private async Task<IResult> PutUser(HttpContext http)
    {
        if (User(http, out var row) is { } fail) return fail;
        if (await Json.ReadBody(http.Request) is not JsonObject body) return Json.Result(new { error = "invalid JSON body" }, 400);
        var patch = new JsonObject { ["updated_at"] = Store.Now() };
        // The new email is written at once, whereas GoTrue by default holds an email change until
        // the new address is confirmed.
        if (Store.Text(body["email"]) is { Length: > 0 } email) patch["email"] = email.Trim().ToLowerInvariant();
        if (Store.Text(body["password"]) is { Length: > 0 } password) patch["password"] = password;
        if (body["data"] is JsonObject data)
        {
            var meta = row["user_metadata"] as JsonObject ?? new JsonObject();
            foreach (var (k, v) in data) meta[k] = v?.DeepClone();
            patch["user_metadata"] = meta.DeepClone();
        }
        var id = Store.Text(row["id"]);
        var updated = stand.Store.Update("auth_users", r => Store.Text(r["id"]) == id, patch);
        return Json.Result(Auth.UserJson(updated[0]));
    }

    // ----- functions -----------------------------------------------------------------------

    private async Task<IResult> Function(HttpContext http, string name)
    {
        var reg = stand.Registry;
        var broker = reg.Brokers.GetValueOrDefault(name);
        var plain = reg.Functions.GetValueOrDefault(name);
        if (broker is null && plain is null) return Json.Result(new { error = "Function not found" }, 404);

        var (caller, error) = stand.Authenticate(http);
        if (caller is null) return Unauthorised(error!);
        if (caller.IsAnon && plain is { Anonymous: false }) return Unauthorised("sign in first");

        if (await Json.ReadBody(http.Request) is not JsonObject body) return Json.Result(new { error = "invalid JSON body" }, 400);
        var c = new Ctx(stand, http, caller, body);
        if (plain is not null) return await stand.Run(plain.Handler, c);

        var action = Store.Text(body["action"]);
        if (action is null || !broker!.TryGetValue(action, out var handler))
            return Json.Result(new { error = "unknown action" }, 400);
        if (caller.IsAnon && !reg.AnonActions.Contains((name, action))) return Unauthorised("sign in first");
        return await stand.Run(handler, c);
    }
}
