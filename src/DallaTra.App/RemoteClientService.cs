/*
 * Talks to the HTTP API as a logged-in user. A login puts a bearer token into the client's default
 * headers and saves the token, display name and expiry to a JSON file. The constructor reloads
 * that file, so a login lasts across restarts until it expires. The client list, add and delete
 * calls treat a 401 as an expired session: they clear the token and file, then throw. Register and
 * add turn failed responses into exceptions carrying the server's "error" text or a fixed
 * fallback.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DallaTra.App;

/// <summary>Integração do cliente com a API pública.</summary>
public sealed class RemoteClientService
{
    /// <summary>
    /// Every request is relative to this base address (DALLATRA_SERVER when set) and fails after
    /// 20 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("DALLATRA_SERVER") ?? "https://api.example"), Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The default path is LocalApplicationData/DallaTra/default/app-session.json.
    /// </summary>
    private readonly string _sessionPath;
    public string? DisplayName { get; private set; }
    /// <summary>
    /// This only means a token is held. It is never validated with the server, and its expiry is
    /// checked only when the session file is loaded.
    /// </summary>
    public bool IsLoggedIn => _http.DefaultRequestHeaders.Authorization != null;
    public RemoteClientService(string? sessionPath = null)
    {
        _sessionPath = sessionPath ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaTra", "default", "app-session.json");
        LoadSession();
    }

    public async Task<bool> LoginAsync(string username, string password)
    {
        var response = await _http.PostAsJsonAsync("/app/api/login", new { username, password });
        // A rejected login returns false, but network errors and the 20-second timeout still
        // throw.
        if (!response.IsSuccessStatusCode) return false;

        var result = await response.Content.ReadFromJsonAsync<LoginResponse>();
        if (result is null) return false;

        // Because the token goes on DefaultRequestHeaders, every later request from this instance
        // carries it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.Token);
        DisplayName = result.DisplayName;
        // ExpiresIn is in seconds. For example, 3600 stores an expiry one hour after the local
        // clock time at login.
        SaveSession(new PersistedAppLogin(result.Token, result.DisplayName, DateTimeOffset.UtcNow.AddSeconds(result.ExpiresIn)));
        return true;
    }
    public async Task RegisterAsync(string displayName, string email, string username, string password)
    {
        var response = await _http.PostAsJsonAsync("/app/api/register", new { displayName, email, username, password });
        // A successful registration does not log the user in.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ReadError(response, "Não foi possível criar a conta."));
    }

    public async Task<IReadOnlyList<RemoteClient>> ListAsync()
    {
        var response = await _http.GetAsync("/app/api/clients");
        // CheckSession runs before EnsureSuccessStatusCode, so a 401 clears the session and gives
        // the session-expired message instead of an HttpRequestException.
        CheckSession(response);
        response.EnsureSuccessStatusCode();
        // A JSON null body yields an empty list.
        return await response.Content.ReadFromJsonAsync<List<RemoteClient>>() ?? [];
    }

    public async Task AddAsync(string name, string address, string accessUsername, string accessPassword)
    {
        // Without a token, the request is never sent.
        if (!IsLoggedIn) throw new InvalidOperationException("Sua sessão expirou. Entre novamente na conta.");
        var body = new { name, address, accessUsername, accessPassword };
        var response = await _http.PostAsJsonAsync("/app/api/clients", body);
        CheckSession(response);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ReadError(response, "Não foi possível salvar o dispositivo."));
    }

    public async Task DeleteAsync(string id)
    {
        var response = await _http.DeleteAsync("/app/api/clients/" + id);
        CheckSession(response);
        response.EnsureSuccessStatusCode();
    }

    public async Task LogoutAsync()
    {
        // Logout errors are ignored; the local session is cleared either way.
        try { await _http.PostAsync("/app/api/logout", null); } catch { }
        ClearSession();
    }

    private void CheckSession(HttpResponseMessage response)
    {
        // Only 401 is handled here; any other failure is left to the caller's own status check.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized) return;
        ClearSession();
        throw new InvalidOperationException("Sua sessão expirou. Entre novamente na conta.");
    }
 
    private void LoadSession()
    {
        // Any read or parse failure clears the header and deletes the file through ClearSession.
        try
        {
            if (!File.Exists(_sessionPath)) return;
            var session = JsonSerializer.Deserialize<PersistedAppLogin>(File.ReadAllText(_sessionPath));
            // An expiry equal to the current time already counts as expired, and the file is
            // deleted.
            if (session is null || session.ExpiresAt <= DateTimeOffset.UtcNow) { File.Delete(_sessionPath); return; }
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            DisplayName = session.DisplayName;
        }
        catch { ClearSession(); }
    }
    private void SaveSession(PersistedAppLogin session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        // Writing to a temporary file and then moving it over the target replaces the session file
        // in one step, so a crash mid-write leaves the old file whole.
        var temp = _sessionPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(session));
        File.Move(temp, _sessionPath, true);
    }
    private void ClearSession()
    {
        _http.DefaultRequestHeaders.Authorization = null; DisplayName = null;
        // Failures to delete the file are ignored, so clearing the session never throws.
        try { if (File.Exists(_sessionPath)) File.Delete(_sessionPath); } catch { }
    }

    private static async Task<string> ReadError(HttpResponseMessage response, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // For example, {"error":"x"} gives "x". A missing or null property gives the fallback.
            // A non-string value or non-JSON body throws, and the catch returns the fallback.
            return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() ?? fallback : fallback;
        }
        catch { return fallback; }
    }
}

public sealed record RemoteClient(string Id, string Name, string Address);

/// <summary>
/// ExpiresIn is a lifetime in seconds, turned into an absolute time by LoginAsync.
/// </summary>
public sealed record LoginResponse(string Token, string DisplayName, int ExpiresIn);

public sealed record PersistedAppLogin(string Token, string? DisplayName, DateTimeOffset ExpiresAt);
