/*
 * Drives the plain-form /api endpoints and the /sso redirect of a running back end, with each test
 * starting from a user that Client.Register has just created. The first test shows that a call
 * without a login cookie is refused. It then logs in, adds a plan, updates it by its GUID and
 * reads it back each time through a keyword search. The second test reuses the registration cookie
 * as a token for api/loginbytoken and for sso, then checks that an unknown token gets neither
 * success nor a cookie.
 */
using System.Net;
using System.Text.Json;

namespace Backend.Tests;

// Only this class calls /api and /sso. The server allows one call per client address and function
// per 5 s (a refused call restarts the clock), so calls of one function are spaced with Gap().
// The two tests use different functions, so their order does not matter.
public class ApiTests
{
    [Fact]
    public async Task Login_then_add_update_and_list_plans()
    {
        var user = await Client.Register();
        var api = new Client();
        // A new Client has an empty cookie jar, so fetchlist answers with the please-log-in-first
        // error before any login.
        Assert.Equal("请先登录！", Err(await api.Call("api/fetchlist")));

        await api.Ok("api/login", ("YHM", user.LoginName), ("PWD", user.Password));
        Assert.NotNull(api.Cookies.GetCookies(Client.Base)["bralevan_cookie"]);
        // A second login straight after the first falls inside the 5 s window, so the server
        // refuses it as too frequent.
        Assert.Equal("登录过频！请稍后再试~~", Err(await api.Call("api/login", ("YHM", user.LoginName), ("PWD", user.Password))));

        // Eight hex characters of a new GUID make the keyword search match only this test's plan,
        // even when the database holds rows from earlier runs.
        string tag = "api" + Guid.NewGuid().ToString("N")[..8];
        // CONTENT is percent-escaped here and then form-encoded again by Post; the list answer
        // gives it back as raw HTML.
        var added = await api.Ok("api/addorupdate", ("JHMC", tag + "计划"), ("JHKSSJ", "2026-03-01 08:00"), ("JHJSSJ", "2026-03-05 18:00"),
            ("YXJ", "2"), ("JHZT", "2"), ("PLANTYPE", "工作"), ("SJGS", "90"), ("CONTENT", Uri.EscapeDataString("<p>内容</p>")));
        // Data[0] of the add answer is the new plan's numeric ID, which the list and the update
        // must repeat.
        int id = added.GetProperty("Data")[0].GetInt32();

        // fetchlist was already called once, when it was refused, so this call must wait out the
        // window.
        await Gap();
        var plan = Assert.Single((await api.Ok("api/fetchlist", ("KEYWORD", tag))).GetProperty("Data").EnumerateArray());
        Assert.Equal(id, plan.GetProperty("ID").GetInt32());
        Assert.Equal(tag + "计划", plan.GetProperty("PLANNAME").GetString());
        Assert.Equal(2, plan.GetProperty("PRIORIRY_CODE").GetInt32());
        Assert.Equal(2, plan.GetProperty("PLANSTATUS").GetInt32());
        Assert.Equal(90, plan.GetProperty("WORKTIME").GetInt32());
        Assert.Equal("2026-03-01 08:00", plan.GetProperty("STARTTIME").GetString());
        Assert.Equal("<p>内容</p>", plan.GetProperty("CONTENT").GetString());

        // Sending the plan's GUID makes addorupdate change the existing plan instead of adding
        // one, so the answer repeats the same ID.
        var updated = await api.Ok("api/addorupdate", ("GUID", plan.GetProperty("PLANGUID").GetString()), ("JHMC", tag + "改"), ("JHZT", "3"));
        Assert.Equal(id, updated.GetProperty("Data")[0].GetInt32());

        await Gap();
        plan = Assert.Single((await api.Ok("api/fetchlist", ("KEYWORD", tag))).GetProperty("Data").EnumerateArray());
        Assert.Equal(id, plan.GetProperty("ID").GetInt32());
        Assert.Equal(tag + "改", plan.GetProperty("PLANNAME").GetString());
        Assert.Equal(3, plan.GetProperty("PLANSTATUS").GetInt32());
    }

    [Fact]
    public async Task Login_by_token_and_single_sign_on_accept_only_a_known_token()
    {
        var user = await Client.Register();
        // Registration left the session cookie in the user's jar; its value is used as the token.
        string token = user.Cookies.GetCookies(Client.Base)["bralevan_cookie"].Value;

        var byToken = new Client();
        await byToken.Ok("api/loginbytoken", ("TOKEN", token));
        // This .hnd call succeeds only if loginbytoken gave byToken a working session.
        await byToken.Ok("DicBIZ/FetchDicList", ("DICTYPE", "accounts"));

        var sso = new Client();
        // Send posts nothing and skips Post's path rewriting, and the client does not follow
        // redirects, so the 302 and its Location can be checked directly.
        var r = await sso.Send(new HttpRequestMessage(HttpMethod.Get, "sso?TOKEN=" + token));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/", r.Headers.Location?.OriginalString);
        Assert.Equal(token, sso.Cookies.GetCookies(Client.Base)["bralevan_cookie"]?.Value);

        // Keeps the stranger's api/loginbytoken call apart from byToken's call to the same
        // function.
        await Gap();
        var stranger = new Client();
        Assert.False((await stranger.Call("api/loginbytoken", ("TOKEN", "NO-SUCH-TOKEN"))).GetProperty("Success").GetBoolean());
        r = await stranger.Send(new HttpRequestMessage(HttpMethod.Get, "sso?TOKEN=NO-SUCH-TOKEN"));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/login.html", r.Headers.Location?.OriginalString);
        Assert.Null(stranger.Cookies.GetCookies(Client.Base)["bralevan_cookie"]);
    }

    /// <summary>
    /// 5.5 s is half a second beyond the server's 5 s window, so a late timer does not land inside
    /// it.
    /// </summary>
    static Task Gap() => Task.Delay(5500);

}
