using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tea.Deploy.Cli;

/// <summary>
/// What the three HTTP clients share: basic auth, and JSON reads that surface every non-success
/// answer as an HttpRequestException carrying its StatusCode, so ConnectivityErrors can tell
/// 401/403 apart.
/// </summary>
internal static class ClientHttp
{
    public static HttpClient Create(string user, string secret, HttpMessageHandler? handler)
    {
        var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{secret}")));
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    /// <summary>The parsed body; with notFoundIsNull a 404 gives null instead of throwing.</summary>
    public static async Task<JsonNode?> GetJsonAsync(HttpClient http, string url, CancellationToken ct, bool notFoundIsNull = false)
    {
        using var resp = await http.GetAsync(url, ct);
        if (notFoundIsNull && resp.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadJsonAsync(resp, ct);
    }

    /// <summary>Posts the value as JSON with a Content-Length, and returns the parsed answer.</summary>
    public static async Task<JsonNode?> PostJsonAsync(HttpClient http, string url, object value, CancellationToken ct)
    {
        using var content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
        using var resp = await http.PostAsync(url, content, ct);
        return await ReadJsonAsync(resp, ct);
    }

    public static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
    }

    /// <summary>A base URL from an environment variable, else the default, without a trailing slash.</summary>
    public static string BaseUrlFromEnv(string variable, string fallback)
        => (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } url ? url : fallback).TrimEnd('/');
}
