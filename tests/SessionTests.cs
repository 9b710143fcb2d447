/*
 * Checks that every call is tied to a login session. Calls with no cookie, or with an unknown
 * cookie, are redirected to the login page. A copied login cookie acts as its user, and paths that
 * match no handler return 404.
 */
using System.Net;

namespace Backend.Tests;

public class SessionTests
{
    [Fact]
    public async Task A_call_without_a_valid_login_is_redirected_to_the_login_page()
    {
        var anon = new Client();
        var r = await anon.Post("DicBIZ/FetchDicList", ("DICTYPE", "accounts"));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/login.html", r.Headers.Location?.OriginalString);

        // A fresh random GUID in the login cookie checks that a well-formed but unknown token is
        // refused just as an absent cookie is.
        var forged = new Client();
        forged.Cookies.Add(Client.Base, new Cookie("bralevan_cookie", Guid.NewGuid().ToString().ToUpper()));
        r = await forged.Post("DicBIZ/FetchDicList", ("DICTYPE", "accounts"));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/login.html", r.Headers.Location?.OriginalString);
    }

    // SessionBIZ reads the cookie the login sets, so a caller with no session is still served.
    [Fact]
    public async Task The_login_cookie_alone_serves_its_user()
    {
        var c = await Client.Register();
        var token = c.Cookies.GetCookies(Client.Base)["bralevan_cookie"];
        Assert.NotNull(token);

        // This client has only the copied cookie, yet it must resolve to the same user ID as the
        // client that registered.
        var other = new Client();
        other.Cookies.Add(Client.Base, new Cookie("bralevan_cookie", token.Value));
        Assert.Equal(await c.UserId(), await other.UserId());
    }

    [Theory]
    [InlineData("NoSuchBIZ/FetchDicList")]
    [InlineData("DicBIZ/NoSuchMethod")]
    [InlineData("PlanBIZ/AddPlan")] // public, takes HttpContext, but returns a Result instead of writing
    public async Task A_url_naming_no_handler_is_404(string path)
    {
        // Registering first means the 404 comes from routing and not from the login redirect.
        var c = await Client.Register();
        Assert.Equal(HttpStatusCode.NotFound, (await c.Post(path)).StatusCode);
    }

}
