/*
 * Drives the contact, friend-request and team endpoints, often with several registered users so
 * that ownership and two-sided effects can be observed. UserCode builds the code by which one user
 * refers to another, and it feeds the YHID and FRIEND_ID fields. AddPerson, View and List wrap the
 * common calls. Befriend chains adding a linked contact, sending a request and accepting it, which
 * the team test needs before members can be added. Friendship follows a fixed order: the contact
 * must exist before the request, and only the receiver may answer it.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>
/// Data and Err, used throughout, unwrap a response's Data array and its ErrorString.
/// </summary>
public class PersonTests
{

    /// <summary>A user's code is the registration year followed by the user ID; the ID shows on the user's own categories.</summary>
    static async Task<string> UserCode(Client c) =>
        DateTime.Now.Year + Data(await c.Ok("DicBIZ/FetchDicList", ("DICTYPE", "person"))).First().GetProperty("USERID").GetInt32().ToString();

    /// <summary>
    /// Returns the DICCODE of the named category, and First throws if the user has no such name.
    /// </summary>
    static async Task<int> PersonType(Client c, string name) =>
        Data(await c.Ok("DicBIZ/FetchDicList", ("DICTYPE", "person"))).First(d => d.GetProperty("DICNAME").GetString() == name)
            .GetProperty("DICCODE").GetInt32();

    /// <summary>
    /// XM is placed first, and an empty YHID is added only when the caller did not give one. The
    /// first element of Data is the new contact's ID.
    /// </summary>
    static async Task<int> AddPerson(Client c, string name, params (string, string)[] more) =>
        Data(await c.Ok("PersonBIZ/AddPeronHND",
            more.Concat(more.Any(f => f.Item1 == "YHID") ? [] : new[] { ("YHID", "") }).Prepend(("XM", name)).ToArray())).First().GetInt32();

    static async Task<JsonElement> View(Client c, int id) => Data(await c.Ok("PersonBIZ/ViewPersonHND", ("ID", id.ToString()))).Single();

    static async Task<List<JsonElement>> List(Client c, params (string, string)[] fields) => Data(await c.Ok("PersonBIZ/FetchPersonList", fields)).ToList();

    /// <summary>a adds b as a contact, sends a friend request, and b accepts; returns a's contact for b.</summary>
    static async Task<int> Befriend(Client a, Client b)
    {
        int person = await AddPerson(a, "好友", ("YHID", await UserCode(b)));
        // The returned number is the request ID, which the receiver passes back as BIZID.
        int request = Data(await a.Ok("PersonBIZ/JoinFriendHND", ("FRIEND_ID", await UserCode(b)))).Single().GetInt32();
        await b.Ok("PersonBIZ/JoinFriendAckHND", ("BIZID", request.ToString()), ("STATUS", "1"));
        return person;
    }

    [Fact]
    public async Task Add_view_edit_and_delete_a_contact()
    {
        var c = await Client.Register();
        // A missing XM is reported even when YHID is present.
        Assert.Equal("请输入姓名!", Err(await c.Call("PersonBIZ/AddPeronHND", ("YHID", ""))));
        // A contact can be added with no YHID field at all.
        Assert.True((await c.Call("PersonBIZ/AddPeronHND", ("XM", "无码"))).GetProperty("Success").GetBoolean());
        // A YHID that is not a known user code is refused.
        Assert.Equal("用户ID不存在!", Err(await c.Call("PersonBIZ/AddPeronHND", ("XM", "甲"), ("YHID", "1"))));

        int friend = await PersonType(c, "朋友");
        // XB 1 reads back as SEX 1, and SR reads back as a date-time at midnight.
        int id = await AddPerson(c, "张三", ("XB", "1"), ("SJH", "13800000000"), ("YX", "zs@t.cn"), ("RYFL", friend.ToString()),
            ("SR", "1990-05-06"), ("DESC", "老同学"), ("STAR", "true"));
        var p = await View(c, id);
        Assert.Equal("张三", p.GetProperty("PERSONNAME").GetString());
        Assert.Equal(1, p.GetProperty("SEX").GetInt32());
        Assert.Equal("13800000000", p.GetProperty("PHONE").GetString());
        Assert.Equal("朋友", p.GetProperty("PERSONTYPETEXT").GetString());
        Assert.Equal("1990-05-06 00:00:00", p.GetProperty("BIRTHDAY").GetString());
        Assert.Equal("老同学", p.GetProperty("INTRO").GetString());
        Assert.Equal(1, p.GetProperty("STAR").GetInt32());
        // STATUS -1 marks a contact that is not linked to any user.
        Assert.Equal(-1, p.GetProperty("STATUS").GetInt32());

        // The edit goes through the add endpoint with ID set. STAR is omitted and reads back as 0.
        await c.Ok("PersonBIZ/AddPeronHND", ("ID", id.ToString()), ("XM", "张三丰"), ("YHID", ""), ("XB", "0"), ("SJH", "13900000000"),
            ("RYFL", (await PersonType(c, "同事")).ToString()));
        p = await View(c, id);
        Assert.Equal("张三丰", p.GetProperty("PERSONNAME").GetString());
        Assert.Equal(0, p.GetProperty("SEX").GetInt32());
        Assert.Equal("同事", p.GetProperty("PERSONTYPETEXT").GetString());
        Assert.Equal(0, p.GetProperty("STAR").GetInt32());

        var other = await Client.Register();
        // Another user gets no-permission refusals for viewing and editing, and not found for
        // deleting, and the contact survives for the owner's delete below.
        Assert.Equal("无权限！", Err(await other.Call("PersonBIZ/ViewPersonHND", ("ID", id.ToString()))));
        Assert.Equal("无权限!", Err(await other.Call("PersonBIZ/AddPeronHND", ("ID", id.ToString()), ("XM", "x"), ("YHID", ""))));
        Assert.Equal("未找到！", Err(await other.Call("PersonBIZ/DelPersonHND", ("ID", id.ToString()))));

        await c.Ok("PersonBIZ/DelPersonHND", ("ID", id.ToString()));
        Assert.Equal("未找到！", Err(await c.Call("PersonBIZ/ViewPersonHND", ("ID", id.ToString()))));
    }

    [Fact]
    public async Task List_filters_by_category_and_keyword_and_years_show_this_year()
    {
        var c = await Client.Register();
        int family = await PersonType(c, "家人");
        int a = await AddPerson(c, "王五", ("RYFL", family.ToString()));
        int b = await AddPerson(c, "赵六", ("SJH", "13512345678"));
        // A second user's contact with the same name must not leak into this list.
        await AddPerson(await Client.Register(), "王五");

        // The IDs are sorted before comparing, so the server's list order is not checked here.
        Assert.Equal(new[] { a, b }, (await List(c)).Select(p => p.GetProperty("ID").GetInt32()).OrderBy(i => i));
        Assert.Equal(a, (await List(c, ("RYFL", family.ToString()))).Single().GetProperty("ID").GetInt32());
        // A keyword matches part of the phone number.
        Assert.Equal(b, (await List(c, ("KEYWORD", "1234"))).Single().GetProperty("ID").GetInt32());
        // Only the current year appears, as every contact here was added during this test.
        Assert.Equal(new[] { DateTime.Now.Year }, Data(await c.Ok("PersonBIZ/FetchPersonYear")).Select(y => y.GetProperty("value").GetInt32()));
    }

    [Fact]
    public async Task Import_reads_the_sheet_and_refuses_it_whole_on_a_bad_row()
    {
        var c = await Client.Register();
        string[] headers = { "姓名", "性别", "手机号", "邮箱", "个人简介", "人员分类", "生日" };
        // The second row's birthday is not a date.
        var bad = await c.UploadJson("PersonBIZ/ImportPersonHND", "p.xlsx", Client.Xlsx(headers,
            new[] { "甲", "男", "", "", "", "", "" }, new[] { "乙", "女", "", "", "", "", "不是日期" }));
        Assert.Equal("第2行生日格式不对！", Err(bad));
        // The whole file is refused, so even the valid first row is absent.
        Assert.Empty(await List(c));

        var ok = await c.UploadJson("PersonBIZ/ImportPersonHND", "p.xlsx", Client.Xlsx(headers,
            new[] { "孙七", "男", "13700000000", "sq@t.cn", "邻居", "朋友", "1985-02-03" }, new[] { "周八", "女", "", "", "", "", "" }));
        Assert.True(ok.GetProperty("Success").GetBoolean(), ok.ToString());
        var list = await List(c);
        var sun = list.Single(p => p.GetProperty("PERSONNAME").GetString() == "孙七");
        // 男 is expected back as SEX 1, and the category name 朋友 resolves to that category's code.
        Assert.Equal(1, sun.GetProperty("SEX").GetInt32());
        Assert.Equal(await PersonType(c, "朋友"), sun.GetProperty("PERSONTYPE").GetInt32());
        Assert.Equal("1985-02-03 00:00:00", sun.GetProperty("BIRTHDAY").GetString());
        Assert.Equal("邻居", sun.GetProperty("INTRO").GetString());
        // 女 is expected back as SEX 0.
        Assert.Equal(0, list.Single(p => p.GetProperty("PERSONNAME").GetString() == "周八").GetProperty("SEX").GetInt32());
    }

    [Fact]
    public async Task Export_writes_the_users_contacts_to_a_spreadsheet()
    {
        var c = await Client.Register();
        await AddPerson(c, "吴九", ("XB", "1"), ("SJH", "13600000000"), ("RYFL", (await PersonType(c, "同事")).ToString()), ("SR", "1970-01-02"));
        await AddPerson(await Client.Register(), "别人的");
        var response = await c.Post("PersonBIZ/PersonExportHND");
        // ContentDisposition can be null, and "" makes Contains fail with a message instead of an
        // exception.
        Assert.Contains(".xlsx", response.Content.Headers.ContentDisposition?.ToString() ?? "");
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        string text = string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
        foreach (string s in new[] { "姓名", "生日", "吴九", "男", "13600000000", "同事", "1970-01-02" }) Assert.Contains(s, text);
        // Only the caller's contacts are exported.
        Assert.DoesNotContain("别人的", text);
    }

    [Fact]
    public async Task Friend_requests_are_answered_by_the_receiver()
    {
        var a = await Client.Register();
        var b = await Client.Register();
        string codeB = await UserCode(b);
        // A request is refused while a has no contact carrying b's code.
        Assert.Equal("未找到人员！", Err(await a.Call("PersonBIZ/JoinFriendHND", ("FRIEND_ID", codeB))));
        int person = await AddPerson(a, "乙方", ("YHID", codeB));
        // A second contact with the same YHID is refused.
        Assert.Equal("用户ID重复!", Err(await a.Call("PersonBIZ/AddPeronHND", ("XM", "又一个"), ("YHID", codeB))));

        string request = Data(await a.Ok("PersonBIZ/JoinFriendHND", ("FRIEND_ID", codeB))).Single().GetInt32().ToString();
        // Sending the request moves a's contact from -1 to 0.
        Assert.Equal(0, (await View(a, person)).GetProperty("STATUS").GetInt32());
        Assert.Equal("重复发送！", Err(await a.Call("PersonBIZ/JoinFriendHND", ("FRIEND_ID", codeB))));
        // The sender cannot answer its own request.
        Assert.Equal("确认失败！03", Err(await a.Call("PersonBIZ/JoinFriendAckHND", ("BIZID", request), ("STATUS", "1"))));

        // b accepts with STATUS 1. This sets a's contact to 1 and also gives b a contact for a.
        await b.Ok("PersonBIZ/JoinFriendAckHND", ("BIZID", request), ("STATUS", "1"));
        Assert.Equal(1, (await View(a, person)).GetProperty("STATUS").GetInt32());
        var back = (await List(b)).Single();
        Assert.Equal(await UserCode(a), back.GetProperty("USERCODE").GetString());
        // The reverse contact carries a's code and the name 测试.
        Assert.Equal("测试", back.GetProperty("PERSONNAME").GetString());
        Assert.Equal(1, back.GetProperty("STATUS").GetInt32());
        // A request already answered cannot be answered again, and an accepted friend cannot be
        // requested again.
        Assert.Equal("重复处理！", Err(await b.Call("PersonBIZ/JoinFriendAckHND", ("BIZID", request), ("STATUS", "1"))));
        Assert.Equal("已经是朋友了，无需再次添加！", Err(await a.Call("PersonBIZ/JoinFriendHND", ("FRIEND_ID", codeB))));

        var c = await Client.Register();
        string codeC = await UserCode(c);
        int personC = await AddPerson(a, "丙方", ("YHID", codeC));
        request = Data(await a.Ok("PersonBIZ/JoinFriendHND", ("FRIEND_ID", codeC))).Single().GetInt32().ToString();
        // STATUS 2 rejects the request. a's contact stays at 0, and c gets no contact.
        await c.Ok("PersonBIZ/JoinFriendAckHND", ("BIZID", request), ("STATUS", "2"));
        Assert.Equal(0, (await View(a, personC)).GetProperty("STATUS").GetInt32());
        Assert.Empty(await List(c));
        await a.Ok("PersonBIZ/JoinFriendHND", ("FRIEND_ID", codeC)); // a rejected request may be sent again

        // deleting the person withdraws a request not yet answered
        var d = await Client.Register();
        int personD = await AddPerson(a, "丁方", ("YHID", await UserCode(d)));
        request = Data(await a.Ok("PersonBIZ/JoinFriendHND", ("FRIEND_ID", await UserCode(d)))).Single().GetInt32().ToString();
        await a.Ok("PersonBIZ/DelPersonHND", ("ID", personD.ToString()));
        // Deleting the contact withdraws the pending request, so the receiver's acceptance fails
        // and no contact is created for d.
        Assert.Equal("确认失败！04", Err(await d.Call("PersonBIZ/JoinFriendAckHND", ("BIZID", request), ("STATUS", "1"))));
        Assert.Empty(await List(d));
    }

    [Fact]
    public async Task Team_owner_adds_friends_and_members_may_leave()
    {
        var a = await Client.Register();
        var b = await Client.Register();
        int member = await Befriend(a, b);
        int stranger = await AddPerson(a, "陌生人");
        // A team is a dictionary entry of type team, and its returned code is what SELTEAM takes.
        string team = Data(await a.Ok("DicBIZ/AddDicHND", ("DICTYPE", "team"), ("FLMC", "攻关小组"))).Single().GetInt32().ToString();

        // A contact that is not a friend cannot join a team.
        Assert.Equal("无效personid！", Err(await a.Call("PersonBIZ/AddTeamMemberHND", ("SELTEAM", team), ("PERSONIDS", stranger.ToString()))));
        // Only the team's owner can add members, so b is refused even for a's contact for b.
        Assert.False((await b.Call("PersonBIZ/AddTeamMemberHND", ("SELTEAM", team), ("PERSONIDS", member.ToString()))).GetProperty("Success").GetBoolean());
        await a.Ok("PersonBIZ/AddTeamMemberHND", ("SELTEAM", team), ("PERSONIDS", member.ToString()));
        // The same contact cannot be added to the team twice.
        Assert.Equal("重复personid！", Err(await a.Call("PersonBIZ/AddTeamMemberHND", ("SELTEAM", team), ("PERSONIDS", member.ToString()))));

        var tree = await a.Ok("PersonBIZ/FetchTeamTreeList");
        // Total is 1 with one member and falls to 0 once the member leaves, so it counts member
        // leaves rather than the team node.
        Assert.Equal(1, tree.GetProperty("Total").GetInt32());
        var leaf = Data(tree).Single(n => n.GetProperty("TYPE").GetInt32() == 1);
        Assert.Equal(member, leaf.GetProperty("REALID").GetInt32());
        // A member leaf's PID is the team code, and its REALID is the owner's contact ID.
        Assert.Equal(team, leaf.GetProperty("PID").GetInt32().ToString());
        Assert.Equal("攻关小组", Data(tree).Single(n => n.GetProperty("TYPE").GetInt32() == 0).GetProperty("NAME").GetString());

        // The member sees the other user's team, marked as not their own (100), with themself in it (200).
        var theirs = Data(await b.Ok("PersonBIZ/FetchTeamTreeList")).ToList();
        Assert.Equal(100, theirs.Single(n => n.GetProperty("TYPE").GetInt32() == 0 && n.GetProperty("ID").GetInt32().ToString() == team).GetProperty("BAK2").GetInt32());
        Assert.Equal(200, theirs.Single(n => n.GetProperty("REALID").GetInt32() == member && n.GetProperty("TYPE").GetInt32() == 1).GetProperty("BAK2").GetInt32());

        // The member leaves by passing the owner's contact ID for them, and after that the owner's
        // tree has no members.
        await b.Ok("PersonBIZ/DelTeamMemberHND", ("SELTEAM", team), ("PERSONID", member.ToString()));
        Assert.Equal(0, (await a.Ok("PersonBIZ/FetchTeamTreeList")).GetProperty("Total").GetInt32());
    }
}
