using System.Net;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>A browser-like caller of the running back end: one cookie jar, form posts, JSON answers.</summary>
public class Client
{
    public static readonly Uri Base = new(Environment.GetEnvironmentVariable("BACKEND_URL") ?? "http://127.0.0.1:8080/");
    static int _count;

    public readonly CookieContainer Cookies = new();
    public string LoginName, Password = "pass_1";
    readonly HttpClient _http;

    public Client()
    {
        _http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = Base };
    }

    /// <summary>A new user, registered and logged in through PortalBIZ.RegisterHND.</summary>
    public static async Task<Client> Register()
    {
        var c = new Client();
        c.LoginName = "t" + Environment.ProcessId % 1000 + "_" + Interlocked.Increment(ref _count) + "_" + Random.Shared.Next(1000);
        var r = await c.Call("PortalBIZ/RegisterHND", ("YHM", c.LoginName), ("NC", "测试"), ("PWD", c.Password), ("PWD2", c.Password),
            ("EMAIL", c.LoginName.Replace("_", "") + "@t.cn"));
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());
        return c;
    }

    public Task<HttpResponseMessage> Post(string path, params (string, string)[] fields) =>
        _http.PostAsync(path.Contains('.') || path.StartsWith("api") || path.StartsWith("sso") ? path : path + ".hnd",
            new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

    public Task<HttpResponseMessage> Send(HttpRequestMessage request) => _http.SendAsync(request);

    /// <summary>Posts the fields and parses the JSON answer.</summary>
    public async Task<JsonElement> Call(string path, params (string, string)[] fields)
    {
        var response = await Post(path, fields);
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>Posts, expects Success, and returns the answer.</summary>
    public async Task<JsonElement> Ok(string path, params (string, string)[] fields)
    {
        var r = await Call(path, fields);
        Assert.True(r.GetProperty("Success").GetBoolean(), $"{path}: {r}");
        return r;
    }
}
