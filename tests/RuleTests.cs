/*
 * Checks the data rules behind the handlers: exact login names, keyword matching limited to the
 * user's own rows, paging, edits that leave unsent fields alone, and plan fields that become NULL
 * when cleared. Ids reads the ID of each element of Data, in reply order.
 */
using System.Net;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>The data-layer rules the jobs rest on, seen through the handlers.</summary>
public class RuleTests
{
    static IEnumerable<int> Ids(JsonElement r) => Data(r).Select(d => d.GetProperty("ID").GetInt32());

    [Fact]
    public async Task Login_matches_the_login_name_exactly()
    {
        // A 16-character name, unique on every run, so registration does not clash with earlier
        // runs.
        string name = "rx" + Guid.NewGuid().ToString("N")[..14];
        var owner = new Client();
        await owner.Ok("PortalBIZ/RegisterHND", ("YHM", name), ("NC", "规则"), ("PWD", "pass_1"), ("PWD2", "pass_1"), ("EMAIL", name[..12] + "@t.cn"));

        // A prefix missing its last character, and six characters followed by "%", the SQL LIKE
        // wildcard; both must fail.
        foreach (string almost in new[] { name[..^1], name[..6] + "%" })
        {
            var r = await new Client().Call("PortalBIZ/LoginHND", ("YHM", almost), ("PWD", "pass_1"));
            Assert.Equal("账号或密码错误，请重新输入。", r.GetProperty("ErrorString").GetString());
        }
        var c = new Client();
        await c.Ok("PortalBIZ/LoginHND", ("YHM", name), ("PWD", "pass_1"));
        await c.Ok("DocBIZ/FetchDocList"); // logged in: no redirect to the login page
    }

    [Fact]
    public async Task Keyword_conditions_are_one_group_within_the_users_rows()
    {
        var c = await Client.Register();
        async Task<int> Doc(Client who, string title, string text) =>
            Data(await who.Ok("DocBIZ/AddDocHND", ("WDBT", title), ("AUTHTYPE", "1"), ("CONTENT", WebUtility.UrlEncode(text)))).Single().GetInt32();
        int inTitle = await Doc(c, "甲关键", "无");
        int inText = await Doc(c, "乙", "正文关键");
        await Doc(c, "丙", "无");
        // Another user's document matches in title and text but must not appear.
        await Doc(await Client.Register(), "别人关键", "别人关键");

        var r = await c.Ok("DocBIZ/FetchDocList", ("KEYWORD", "关键"));
        // One match in the title and one in the text are both found; the IDs are sorted because
        // the order is not asserted.
        Assert.Equal(new[] { inTitle, inText }, Ids(r).Order());
        // Total counts only the user's two matches, not the other user's document.
        Assert.Equal(2, r.GetProperty("Total").GetInt32());
    }

    [Fact]
    public async Task Paging_counts_only_the_users_filtered_rows_and_page_two_has_the_rest()
    {
        var c = await Client.Register();
        var mine = new List<int>();
        for (int i = 0; i < 7; i++)
            mine.Add(Data(await c.Ok("PersonBIZ/AddPeronHND", ("XM", "队员" + i), ("YHID", ""))).Single().GetInt32());
        // "路人" lacks the keyword, and the next line's "队员x" belongs to another user, so neither is
        // counted.
        await c.Ok("PersonBIZ/AddPeronHND", ("XM", "路人"), ("YHID", ""));
        await (await Client.Register()).Ok("PersonBIZ/AddPeronHND", ("XM", "队员x"), ("YHID", ""));

        // SHOWINBOX=true pages by 5.
        var page1 = await c.Ok("PersonBIZ/FetchPersonList", ("KEYWORD", "队员"), ("SHOWINBOX", "true"), ("ORDERBY", "1"));
        var page2 = await c.Ok("PersonBIZ/FetchPersonList", ("KEYWORD", "队员"), ("SHOWINBOX", "true"), ("ORDERBY", "1"), ("PAGEINDEX", "2"));
        // Total is the seven matching rows of this user, not all of the user's rows.
        Assert.Equal(7, page1.GetProperty("Total").GetInt32());
        Assert.Equal(5, page1.GetProperty("PageSize").GetInt32());
        // ORDERBY 1 lists rows in the order they were added: the first five on page 1, the last
        // two on page 2.
        Assert.Equal(mine.Take(5), Ids(page1));
        Assert.Equal(mine.Skip(5), Ids(page2));
    }

    [Fact]
    public async Task An_edit_leaves_unsent_fields_alone()
    {
        var c = await Client.Register();
        int id = Data(await c.Ok("PersonBIZ/AddPeronHND", ("XM", "原名"), ("YHID", ""), ("SJH", "13011112222"), ("YX", "y@t.cn"),
            ("DESC", "简介"), ("SR", "2000-01-02"))).Single().GetInt32();
        // This edit sends only the name, with no phone, email, intro or birthday.
        await c.Ok("PersonBIZ/AddPeronHND", ("ID", id.ToString()), ("XM", "新名"), ("YHID", ""));

        var p = Data(await c.Ok("PersonBIZ/ViewPersonHND", ("ID", id.ToString()))).Single();
        Assert.Equal("新名", p.GetProperty("PERSONNAME").GetString());
        Assert.Equal("13011112222", p.GetProperty("PHONE").GetString());
        Assert.Equal("y@t.cn", p.GetProperty("EMAIL").GetString());
        Assert.Equal("简介", p.GetProperty("INTRO").GetString());
        // The birthday comes back with a time part, "00:00:00".
        Assert.Equal("2000-01-02 00:00:00", p.GetProperty("BIRTHDAY").GetString());
    }

    [Fact]
    public async Task Clearing_a_plan_date_or_priority_writes_null()
    {
        var c = await Client.Register();
        // Start, end, priority and content are all set at first, so the edit below can show which
        // of them become NULL.
        int id = Data(await c.Ok("PlanBIZ/AddPlanHND", ("JHMC", "搬家"), ("JHKSSJ", "2024-05-01 09:00"), ("JHJSSJ", "2024-05-03 18:00"),
            ("YXJ", "2"), ("CONTENT", WebUtility.UrlEncode("<p>打包</p>")))).Single().GetInt32();
        var plan = Data(await c.Ok("PlanBIZ/ViewPlanHND", ("ID", id.ToString()))).Single();
        Assert.Equal("2024-05-01 09:00", plan.GetProperty("STARTTIME").GetString());
        Assert.Equal(2, plan.GetProperty("PRIORIRY_CODE").GetInt32());

        // An empty or unreadable date becomes DateTime.MinValue, an empty priority int.MinValue: both are written as NULL.
        await c.Ok("PlanBIZ/AddPlanHND", ("ID", id.ToString()), ("JHMC", "搬家"), ("JHKSSJ", ""), ("JHJSSJ", "不是日期"));
        plan = Data(await c.Ok("PlanBIZ/ViewPlanHND", ("ID", id.ToString()))).Single();
        Assert.Equal(JsonValueKind.Null, plan.GetProperty("STARTTIME").ValueKind);
        Assert.Equal(JsonValueKind.Null, plan.GetProperty("ENDTIME").ValueKind);
        // YXJ was not sent in the edit at all, yet the priority is cleared, unlike the person edit
        // above, which keeps fields that were not sent.
        Assert.Equal(JsonValueKind.Null, plan.GetProperty("PRIORIRY_CODE").ValueKind);
        // CONTENT, also not sent, keeps its earlier value.
        Assert.Equal("<p>打包</p>", plan.GetProperty("CONTENT").GetString());
    }
}
