/*
 * Drives the account handlers under PortalBIZ over HTTP: registration and its validation messages,
 * login by name or e-mail, the stay-logged-in re-login, logout, the refusals of the password reset
 * and anonymous feedback. Tests that need a user get a fresh one from Client.Register, whose
 * client can then call DicBIZ/FetchDicList, so no two tests share an account. Each new Client acts
 * as a separate visitor, and the tests tell visitors apart by comparing UserId. Being logged out
 * shows up as a redirect to /login.html when DicBIZ/FetchDicList is requested.
 */
using System.Net;

namespace Backend.Tests;

public class AccountTests
{
    /// <summary>
    /// Registration must seed the new user's "accounts" dictionary, and the test looks for two
    /// entries by name, 收入 (income) and 支出 (expense).
    /// </summary>
    [Fact]
    public async Task Register_gives_the_seeded_money_categories()
    {
        var c = await Client.Register();
        var r = await c.Ok("DicBIZ/FetchDicList", ("DICTYPE", "accounts"));
        var names = r.GetProperty("Data").EnumerateArray().Select(d => d.GetProperty("DICNAME").GetString()).ToList();
        Assert.Contains("收入", names);
        Assert.Contains("支出", names);
    }

    // "*" = a fresh unused value; "taken" = the login name / e-mail of a user registered first.
    [Theory]
    [InlineData("", "测试", "pass_1", "pass_1", "*", "请输入用户名！")]
    [InlineData("abcdefghij0123456789x", "测试", "pass_1", "pass_1", "*", "用户名不得超过20个字符！")]
    [InlineData("bad-name", "测试", "pass_1", "pass_1", "*", "用户名必须是字母，数字和下划线！")]
    [InlineData("taken", "测试", "pass_1", "pass_1", "*", "用户名已存在！")]
    [InlineData("*", "", "pass_1", "pass_1", "*", "请输入昵称！")]
    [InlineData("*", "ab", "pass_1", "pass_1", "*", "昵称不是汉字！")]
    [InlineData("*", "测试测试测", "pass_1", "pass_1", "*", "昵称不得超过4个汉字！")]
    [InlineData("*", "测试", "", "", "*", "请输入密码！")]
    [InlineData("*", "测试", "pa_12", "pa_12", "*", "密码必须在6到10个字符之间！")]
    [InlineData("*", "测试", "pass-1", "pass-1", "*", "密码必须是字母，数字和下划线！")]
    [InlineData("*", "测试", "pass_1", "pass_2", "*", "两次密码输入不一致！")]
    [InlineData("*", "测试", "pass_1", "pass_1", "", "请输入邮箱！")]
    [InlineData("*", "测试", "pass_1", "pass_1", "abcdefghijk@abcdef.cn", "邮箱不得超过20个字符！")]
    [InlineData("*", "测试", "pass_1", "pass_1", "no-mail.cn", "邮箱格式不正确！")]
    [InlineData("*", "测试", "pass_1", "pass_1", "taken", "邮箱已存在！")]
    public async Task Register_refuses_invalid_input(string yhm, string nc, string pwd, string pwd2, string email, string error)
    {
        // A second user is registered only for the rows that need an existing login name or
        // e-mail; otherwise taken stays null, and the conditionals below read it only when a field
        // is "taken".
        var taken = yhm == "taken" || email == "taken" ? await Client.Register() : null;
        string name = Fresh();
        yhm = yhm == "*" ? name : yhm == "taken" ? taken.LoginName : yhm;
        email = email == "*" ? name + "@t.cn" : email == "taken" ? Email(taken) : email;
        // The registration is sent by a new, anonymous client, not by the client of taken.
        var r = await new Client().Call("PortalBIZ/RegisterHND", ("YHM", yhm), ("NC", nc), ("PWD", pwd), ("PWD2", pwd2), ("EMAIL", email));
        Assert.False(r.GetProperty("Success").GetBoolean());
        Assert.Equal(error, r.GetProperty("ErrorString").GetString());
        // This applies only to rows that sent the fresh name as YHM; a later valid registration
        // with the same name and name + "@t.cn" must pass, which fails if the refused call stored
        // either value.
        if (yhm == name) // nothing was stored: the name is still free
            await new Client().Ok("PortalBIZ/RegisterHND", ("YHM", name), ("NC", "测试"), ("PWD", "pass_1"), ("PWD2", "pass_1"), ("EMAIL", name + "@t.cn"));
    }

    [Fact]
    public async Task Login_by_name_or_email_serves_the_user_and_wrong_password_is_refused()
    {
        var c = await Client.Register();
        // id is the value that the logins by name and by e-mail, made from other clients, must
        // reproduce.
        int id = await c.UserId();

        var byName = new Client();
        await byName.Ok("PortalBIZ/LoginHND", ("YHM", c.LoginName), ("PWD", c.Password));
        Assert.Equal(id, await byName.UserId());
        var byMail = new Client();
        await byMail.Ok("PortalBIZ/LoginHND", ("YHM", Email(c)), ("PWD", c.Password));
        Assert.Equal(id, await byMail.UserId());

        var wrong = new Client();
        var r = await wrong.Call("PortalBIZ/LoginHND", ("YHM", c.LoginName), ("PWD", "wrong_1"));
        Assert.Equal("账号或密码错误，请重新输入。", r.GetProperty("ErrorString").GetString());
        // A refused login must leave the client without a session, so its dictionary request is
        // redirected.
        Assert.Equal(HttpStatusCode.Redirect, (await wrong.Post("DicBIZ/FetchDicList", ("DICTYPE", "accounts"))).StatusCode);
        // When YHM is left out, the message differs from the wrong-password one.
        r = await wrong.Call("PortalBIZ/LoginHND", ("PWD", c.Password));
        Assert.Equal("用户名未捕获到", r.GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task PreLogin_succeeds_only_after_a_stay_logged_in_login()
    {
        var c = await Client.Register();
        var kept = new Client();
        // NOLOGIN=1 is what lets PreLoginHND succeed for this client; the plain login of the same
        // user below must be refused by it.
        await kept.Ok("PortalBIZ/LoginHND", ("YHM", c.LoginName), ("PWD", c.Password), ("NOLOGIN", "1"));
        await kept.Ok("PortalBIZ/PreLoginHND");

        var plain = new Client();
        await plain.Ok("PortalBIZ/LoginHND", ("YHM", c.LoginName), ("PWD", c.Password));
        Assert.False((await plain.Call("PortalBIZ/PreLoginHND")).GetProperty("Success").GetBoolean());
    }

    [Fact]
    public async Task Logout_redirects_to_login_and_ends_the_login()
    {
        var c = await Client.Register();
        // The logout itself answers with a redirect to /login.html. The second request shows that
        // the session ended, not just that the page changed.
        var r = await c.Post("PortalBIZ/LogoutHND");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/login.html", r.Headers.Location?.OriginalString);

        r = await c.Post("DicBIZ/FetchDicList", ("DICTYPE", "accounts"));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/login.html", r.Headers.Location?.OriginalString);
    }

    // Done without logging in, as from the login page. No handler returns the mailed code, so only
    // the refusals of ChangePwdHND can be checked; the password must stay unchanged.
    [Fact]
    public async Task Reset_password_stores_a_code_but_mail_is_unconfigured_and_a_wrong_code_is_refused()
    {
        var c = await Client.Register();
        var anon = new Client();
        var r = await anon.Call("PortalBIZ/Send_Updatepwd_Checkemail", ("EMAIL", Email(c)));
        Assert.False(r.GetProperty("Success").GetBoolean());
        Assert.Equal("请正确配置！", r.GetProperty("ErrorString").GetString());
        // The lookup by e-mail succeeds even though sending fails, since OBJ carries the user's
        // login name together with the configuration error.
        Assert.Equal(c.LoginName, r.GetProperty("OBJ").GetString());

        r = await anon.Call("PortalBIZ/Send_Updatepwd_Checkemail", ("EMAIL", "nobody99@t.cn"));
        Assert.Equal("邮箱不存在！", r.GetProperty("ErrorString").GetString());

        // A wrong code and a missing CHECKCODE give different refusals.
        r = await anon.Call("PortalBIZ/ChangePwdHND", ("EMAIL", Email(c)), ("CHECKCODE", "000000"), ("PWD", "newpw_1"), ("PWD2", "newpw_1"));
        Assert.Equal("验证码无效！", r.GetProperty("ErrorString").GetString());
        r = await anon.Call("PortalBIZ/ChangePwdHND", ("EMAIL", Email(c)), ("PWD", "newpw_1"), ("PWD2", "newpw_1"));
        Assert.Equal("请输入验证码！", r.GetProperty("ErrorString").GetString());

        // The registered password still works, which proves that neither refused ChangePwdHND call
        // changed it.
        await new Client().Ok("PortalBIZ/LoginHND", ("YHM", c.LoginName), ("PWD", c.Password));
    }

    [Fact]
    public async Task Feedback_is_accepted_without_login_and_checked()
    {
        var anon = new Client();
        // Feedback needs no login; an empty XM and an e-mail without '@' are each refused with
        // their own message.
        await anon.Ok("PortalBIZ/FeedbackHND", ("XM", "张三"), ("EMAIL", "fb@t.cn"), ("CONTENT", "很好用"));
        var r = await anon.Call("PortalBIZ/FeedbackHND", ("XM", ""), ("EMAIL", "fb@t.cn"), ("CONTENT", "x"));
        Assert.Equal("请输入姓名！", r.GetProperty("ErrorString").GetString());
        r = await anon.Call("PortalBIZ/FeedbackHND", ("XM", "张三"), ("EMAIL", "fb-t.cn"), ("CONTENT", "x"));
        Assert.Equal("邮箱格式不正确！", r.GetProperty("ErrorString").GetString());
    }

    /// <summary>
    /// Gives "u" plus the first 10 hex digits of a new GUID, 11 letters and digits in all, which
    /// fits the registration rules of at most 20 letters, digits or underscores.
    /// </summary>
    static string Fresh() => "u" + Guid.NewGuid().ToString("N")[..10];

    static string Email(Client c) => c.LoginName.Replace("_", "") + "@t.cn";

    /// <summary>The user's ID, read from the account book copied to the user at registration.</summary>
}
