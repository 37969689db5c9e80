using System.Security.Cryptography;
using DallaTra.Core;

namespace DallaTra.Server;

/// <summary>Accounts, their sign-in tokens and their saved devices under /app/api.</summary>
public sealed class AccountApi
{
    private const int TokenSeconds = 8 * 60 * 60;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Account> _accounts = [];
    private readonly Dictionary<string, (Account Account, DateTimeOffset ExpiresAt)> _tokens = [];

    private sealed record Account(string DisplayName, string Password)
    {
        public List<SavedDevice> Devices { get; } = [];
    }

    private sealed record SavedDevice(string Id, string Name, string Address, string? AccessUsername, string? AccessPassword);

    public sealed record RegisterRequest(string? DisplayName, string? Email, string? Username, string? Password);

    public sealed record LoginRequest(string? Username, string? Password);

    public sealed record AddRequest(string? Name, string? Address, string? AccessUsername, string? AccessPassword);

    public void Map(WebApplication app)
    {
        app.MapPost("/app/api/register", Register);
        app.MapPost("/app/api/login", Login);
        app.MapPost("/app/api/logout", Logout);
        app.MapGet("/app/api/clients", List);
        app.MapPost("/app/api/clients", Add);
        app.MapDelete("/app/api/clients/{id}", Delete);
    }

    private IResult Register(RegisterRequest body)
    {
        if (new[] { body.DisplayName, body.Email, body.Username, body.Password }.Any(string.IsNullOrWhiteSpace))
            return Error(400, "Preencha nome, e-mail, usuário e senha.");
        lock (_lock)
        {
            if (!_accounts.TryAdd(body.Username!.Trim(), new Account(body.DisplayName!, body.Password!)))
                return Error(409, "Este usuário já está em uso.");
        }
        return Results.Ok();
    }

    private IResult Login(LoginRequest body)
    {
        lock (_lock)
        {
            if (body.Username is null || !_accounts.TryGetValue(body.Username, out var account) || account.Password != body.Password)
                return Error(401, "Usuário ou senha inválidos.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = (account, DateTimeOffset.UtcNow.AddSeconds(TokenSeconds));
            return Results.Ok(new { token, displayName = account.DisplayName, expiresIn = TokenSeconds });
        }
    }

    private IResult Logout(HttpContext context)
    {
        lock (_lock) _tokens.Remove(BearerToken(context));
        return Results.NoContent();
    }

    private IResult List(HttpContext context)
    {
        lock (_lock)
        {
            if (SignedIn(context) is not { } account) return Error(401, "Sessão inválida.");
            return Results.Ok(account.Devices.Select(device => new { device.Id, device.Name, device.Address }).ToList());
        }
    }

    private IResult Add(HttpContext context, AddRequest body)
    {
        lock (_lock)
        {
            if (SignedIn(context) is not { } account) return Error(401, "Sessão inválida.");
            if (body.Address is null || !DeviceIdentity.IsValidAddress(body.Address))
                return Error(400, "O código DallaTra deve ter nove dígitos.");
            if (account.Devices.Any(device => device.Address == body.Address))
                return Error(400, "Este dispositivo já está salvo na sua conta.");
            var saved = new SavedDevice(Guid.NewGuid().ToString("N"), body.Name ?? "", body.Address, body.AccessUsername, body.AccessPassword);
            account.Devices.Add(saved);
            return Results.Created("/app/api/clients/" + saved.Id, new { saved.Id, saved.Name, saved.Address });
        }
    }

    private IResult Delete(HttpContext context, string id)
    {
        lock (_lock)
        {
            if (SignedIn(context) is not { } account) return Error(401, "Sessão inválida.");
            return account.Devices.RemoveAll(device => device.Id == id) > 0 ? Results.NoContent() : Error(404, "Dispositivo não encontrado.");
        }
    }

    /// <summary>The account of a known, unexpired bearer token; an expired token is forgotten.</summary>
    private Account? SignedIn(HttpContext context)
    {
        var token = BearerToken(context);
        if (!_tokens.TryGetValue(token, out var entry)) return null;
        if (entry.ExpiresAt > DateTimeOffset.UtcNow) return entry.Account;
        _tokens.Remove(token);
        return null;
    }

    private static string BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
    }

    private static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
}
