/*
 * Tests the dashboard and cross-module search handlers for a freshly registered user. Spend
 * records one account entry, Portal fetches the single dashboard object for a COUNT_TYPE, and
 * ExpensePie turns the expense chart's three JSON-string arrays into a map after checking they
 * line up. The search test adds matching records in four modules, plus a non-matching one and
 * another user's match, to check that only the caller's own matches are found.
 */
using System.Net;
using System.Text.Json;

namespace Backend.Tests;

public class PortalTests
{

    /// <summary>
    /// JZDL is the main type ("1" income, "2" expense, per the comments below), JZXL the category
    /// code, and the time is sent to the minute.
    /// </summary>
    static async Task Spend(Client c, string bigType, int smallType, string yuan, DateTime when, string book) =>
        await c.Ok("AccountBIZ/AddAccountHND", ("JZDL", bigType), ("JZXL", smallType.ToString()), ("FSSJ", when.ToString("yyyy-MM-dd HH:mm")),
            ("FSJE", yuan), ("BOOK", book), ("CONTENT", "记账"), ("AUTHTYPE", "1"));

    /// <summary>
    /// Single() requires the reply's Data to hold exactly one dashboard object.
    /// </summary>
    static async Task<JsonElement> Portal(Client c, string countType) => Data(await c.Ok("PortalBIZ/FetchPortalObjHND", ("COUNT_TYPE", countType))).Single();

    /// <summary>The expense pie as code -> (name, value), checking that its three parts line up.</summary>
    static Dictionary<int, (string, decimal)> ExpensePie(JsonElement portal)
    {
        // These three properties hold JSON arrays as strings, so each is parsed a second time.
        var codes = JsonDocument.Parse(portal.GetProperty("zc_legend_code_json").GetString()).RootElement.EnumerateArray().ToList();
        var names = JsonDocument.Parse(portal.GetProperty("zc_legend_json").GetString()).RootElement.EnumerateArray().ToList();
        var series = JsonDocument.Parse(portal.GetProperty("zc_series_data_json").GetString()).RootElement.EnumerateArray().ToList();
        Assert.Equal(codes.Count, names.Count);
        Assert.Equal(codes.Count, series.Count);
        var pie = new Dictionary<int, (string, decimal)>();
        for (int i = 0; i < codes.Count; i++)
        {
            Assert.Equal(names[i].GetString(), series[i].GetProperty("name").GetString());
            pie[codes[i].GetInt32()] = (names[i].GetString(), series[i].GetProperty("value").GetDecimal());
        }
        return pie;
    }

    [Fact]
    public async Task Dashboard_charts_and_totals_follow_the_users_own_categories()
    {
        var c = await Client.Register();
        var empty = await Portal(c, "1");
        Assert.Equal("[]", empty.GetProperty("zc_series_data_json").GetString());
        Assert.Equal("0.00", empty.GetProperty("ThisMonthPay").GetString());

        // Adds the user's own category under PID 15; its returned ID then serves as a category
        // code like the built-in 20 and 21.
        int pets = Data(await c.Ok("DicBIZ/AddDicHND", ("DICTYPE", "accounts"), ("PID", "15"), ("FLMC", "宠物"))).Single().GetInt32();
        // The account book is the second '|'-separated part of OBJ in the view reply.
        string book = (await c.Call("AccountBIZ/ViewAccountHND")).GetProperty("OBJ").GetString().Split('|')[1];
        await Spend(c, "2", pets, "25.50", DateTime.Now, book);
        await Spend(c, "2", 20, "10", DateTime.Now, book);        // 餐饮
        await Spend(c, "1", 16, "100", DateTime.Now, book);       // 工资, income
        await Spend(c, "2", 21, "7", DateTime.Now.AddYears(-2), book); // 交通, long ago

        var month = await Portal(c, "1");
        // Pie values are in cents: 25.50 becomes 2550 and 10 becomes 1000; the income and the
        // two-year-old expense are not in this pie.
        Assert.Equal(new Dictionary<int, (string, decimal)> { [pets] = ("宠物", 2550), [20] = ("餐饮", 1000) }, ExpensePie(month));
        // 25.50 + 10 = 35.50 spent today.
        Assert.Equal("35.50", month.GetProperty("TodayPay").GetString());
        Assert.Equal("100.00", month.GetProperty("ThisMonthIn").GetString());
        // 35.50 + 7 = 42.50, so the total includes the expense from two years ago even with
        // COUNT_TYPE 1.
        Assert.Equal("42.50", month.GetProperty("TotalPay").GetString());

        var all = await Portal(c, "3");
        // With COUNT_TYPE 3 the old 7-yuan transport expense appears, as 700 cents.
        Assert.Equal(("交通", 700m), ExpensePie(all)[21]);
        // The attachment-type bars list every type, 0 where there are none.
        Assert.Equal("[\"word\",\"excel\",\"图像\",\"pdf\",\"其他\"]", all.GetProperty("wd_x_data_json").GetString());
        // Five zeros, one for each attachment type listed above.
        Assert.Equal(new decimal[5], JsonDocument.Parse(all.GetProperty("wd_series_data_json").GetString()).RootElement.EnumerateArray().Select(v => v.GetDecimal()));
    }

    [Fact]
    public async Task Search_finds_the_users_records_in_every_module_or_one()
    {
        var c = await Client.Register();
        // A random keyword keeps rows from other tests and users from matching by chance.
        string kw = "寻" + Random.Shared.Next(100000);
        await c.Ok("DocBIZ/AddDocHND", ("WDBT", "文档" + kw), ("AUTHTYPE", "1"), ("CONTENT", WebUtility.UrlEncode("<p>正文</p>")));
        await c.Ok("PlanBIZ/AddPlanHND", ("JHMC", "计划" + kw));
        await c.Ok("PersonBIZ/AddPeronHND", ("XM", "人" + kw), ("YHID", ""));
        string book = (await c.Call("AccountBIZ/ViewAccountHND")).GetProperty("OBJ").GetString().Split('|')[1];
        await c.Ok("AccountBIZ/AddAccountHND", ("JZDL", "2"), ("JZXL", "20"), ("FSSJ", "2024-01-01"), ("FSJE", "3"), ("BOOK", book),
            ("CONTENT", "账" + kw), ("AUTHTYPE", "1"));
        await c.Ok("DocBIZ/AddDocHND", ("WDBT", "无关"), ("AUTHTYPE", "1"));
        await (await Client.Register()).Ok("DocBIZ/AddDocHND", ("WDBT", "别人" + kw), ("AUTHTYPE", "1"));

        var r = await c.Ok("PortalBIZ/SearchHND", ("KEYWORD", kw), ("MODULETYPE", "0"));
        // Four hits: the document, plan, person and account entry; "无关" does not match, and the
        // other user's document is not counted.
        Assert.Equal(4, r.GetProperty("Total").GetInt32());
        Assert.Equal(new[] { "人员", "文档", "计划", "记账" }, Data(r).Select(i => i.GetProperty("Module").GetString()).OrderBy(m => m, StringComparer.Ordinal));

        // A plan is found by a word of its content, too.
        await c.Ok("PlanBIZ/AddPlanHND", ("JHMC", "内容计划"), ("CONTENT", WebUtility.UrlEncode("<p>内容" + kw + "</p>")));
        r = await c.Ok("PortalBIZ/SearchHND", ("KEYWORD", kw), ("MODULETYPE", "2"));
        // MODULETYPE 2 returns plans only; Content is the plan's content with the HTML tags
        // removed, or its name when the name matched.
        Assert.Equal(new[] { "内容" + kw, "计划" + kw }, Data(r).Select(i => i.GetProperty("Content").GetString()).OrderBy(t => t, StringComparer.Ordinal));

        r = await c.Ok("PortalBIZ/SearchHND", ("KEYWORD", kw), ("MODULETYPE", "5"));
        var doc = Data(r).Single();
        Assert.Equal("文档", doc.GetProperty("Module").GetString());
        // MODULETYPE 5 returns the document, with "<p>正文</p>" shown as "正文".
        Assert.Equal("正文", doc.GetProperty("Content").GetString());
    }
}
