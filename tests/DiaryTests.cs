/*
 * Exercises the diary handlers through the cookie session of users that each test has just
 * registered, so every list holds only that test's entries. Helpers add a diary, view one by ID,
 * and collect the plain-text CONTENT2 of the list in server order. Other users check that a diary
 * cannot be reached by anyone but its owner. The tests cover editing, date lookup, filters, the
 * calendar, import and Word export.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>Diary (DiaryBIZ.cs): write, view by id or date, list, years, calendar, delete, import, Word export.</summary>
public class DiaryTests
{
    static async Task<int> Add(Client c, string date, string html, params (string, string)[] extra)
    {
        // The HTML is URL-encoded before Post form-encodes it again, and AUTHTYPE "1" goes with
        // every add; extra fields are appended after these three.
        var fields = new List<(string, string)> { ("DATE", date), ("CONTENT", WebUtility.UrlEncode(html)), ("AUTHTYPE", "1") };
        fields.AddRange(extra);
        // Data[0] of the add answer is the new diary's ID.
        return (await c.Ok("DiaryBIZ/AddDiaryHND", fields.ToArray())).GetProperty("Data")[0].GetInt32();
    }

    static async Task<JsonElement> View(Client c, int id) =>
        (await c.Ok("DiaryBIZ/ViewDiaryHND", ("ID", id.ToString()))).GetProperty("Data")[0];

    static async Task<List<string>> ListTexts(Client c, params (string, string)[] fields) =>
        (await c.Ok("DiaryBIZ/FetchDiaryList", fields)).GetProperty("Data").EnumerateArray().Select(d => d.GetProperty("CONTENT2").GetString()).ToList();

    [Fact]
    public async Task Write_view_edit_and_delete_a_diary()
    {
        var c = await Client.Register();
        // The body text comes back as CONTENT2 with the tags stripped. 2023-05-06 was a Saturday,
        // which is what WEEK is checked against.
        int id = await Add(c, "2023-05-06", "<html><head></head><body><p>今天晴，去公园</p></body></html>", ("WEATHER", "2"), ("MOOD", "1"));

        var d = await View(c, id);
        Assert.Equal("今天晴，去公园", d.GetProperty("CONTENT2").GetString());
        Assert.Equal("星期六", d.GetProperty("WEEK").GetString());
        Assert.StartsWith("2023-05-06", d.GetProperty("DATE").GetString());
        Assert.False(string.IsNullOrEmpty(d.GetProperty("LUNARDATE").GetString()));
        Assert.Equal(2, d.GetProperty("WEATHER").GetInt32());
        Assert.False(string.IsNullOrEmpty(d.GetProperty("DIAGUID").GetString()));

        // Sending ID turns the add into an edit. Moving the date to 2023-05-07, a Sunday, shows
        // that WEEK is worked out again.
        await c.Ok("DiaryBIZ/AddDiaryHND", ("ID", id.ToString()), ("DATE", "2023-05-07"), ("CONTENT", WebUtility.UrlEncode("<p>改成周日</p>")), ("AUTHTYPE", "1"), ("AFFIXGUID", ""));
        d = await View(c, id);
        Assert.Equal("改成周日", d.GetProperty("CONTENT2").GetString());
        Assert.Equal("星期日", d.GetProperty("WEEK").GetString());

        var other = await Client.Register();
        // The other user gets not-found and the diary is untouched, as the owner's delete that
        // follows still succeeds.
        Assert.Equal("未找到！", (await other.Call("DiaryBIZ/DelDiaryHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());

        await c.Ok("DiaryBIZ/DelDiaryHND", ("ID", id.ToString()));
        Assert.Equal("未找到！", (await c.Call("DiaryBIZ/ViewDiaryHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task AddDiary_needs_a_date_and_content()
    {
        var c = await Client.Register();
        // Without DATE the handler answers with the date-required error before looking at the
        // content.
        var r = await c.Call("DiaryBIZ/AddDiaryHND", ("CONTENT", "x"));
        Assert.Equal("请输入日期!", r.GetProperty("ErrorString").GetString());
        // A page with an empty body counts as no content, even though the CONTENT field itself is
        // not empty.
        r = await c.Call("DiaryBIZ/AddDiaryHND", ("DATE", "2023-05-06"), ("CONTENT", WebUtility.UrlEncode("<html><head></head><body></body></html>")));
        Assert.Equal("请输入内容!", r.GetProperty("ErrorString").GetString());
        // Neither refused call left a row behind.
        Assert.Equal(0, (await c.Ok("DiaryBIZ/FetchDiaryList")).GetProperty("Total").GetInt32());
    }

    [Fact]
    public async Task View_by_date_finds_the_own_diary_of_that_day()
    {
        var c = await Client.Register();
        int id = await Add(c, "2023-05-06", "<p>那天</p>");
        var other = await Client.Register();
        await Add(other, "2023-05-06", "<p>别人的</p>");

        // With DATE instead of ID the view returns the caller's own diary for that day, even
        // though the other user has one on the same day.
        var r = await c.Ok("DiaryBIZ/ViewDiaryHND", ("RAED_DEFAULT_AUTH", "1"), ("DATE", "2023-05-06"));
        Assert.Equal(id, r.GetProperty("Data")[0].GetProperty("ID").GetInt32());
        Assert.Equal("[]", r.GetProperty("MSG").GetString());

        r = await c.Ok("DiaryBIZ/ViewDiaryHND", ("RAED_DEFAULT_AUTH", "1"), ("DATE", "2023-05-07"));
        // For a day with no diary, Data is JSON null rather than an empty array.
        Assert.Equal(JsonValueKind.Null, r.GetProperty("Data").ValueKind);
    }

    [Fact]
    public async Task List_keyword_and_month_filters_and_years()
    {
        var c = await Client.Register();
        await Add(c, "2021-12-31", "<p>跨年烟花</p>");
        await Add(c, "2023-05-06", "<p>爬山很累</p>");
        await Add(c, "2023-06-01", "<p>儿童节爬山</p>");

        // The list comes newest date first.
        Assert.Equal(new[] { "儿童节爬山", "爬山很累", "跨年烟花" }, await ListTexts(c));
        Assert.Equal(new[] { "儿童节爬山", "爬山很累" }, await ListTexts(c, ("KEYWORD", "爬山")));
        Assert.Equal(new[] { "爬山很累" }, await ListTexts(c, ("YEAR", "2023"), ("MONTH", "5")));
        // MONTH alone still filters, here keeping May 2023 only, as no other May diary exists.
        Assert.Equal(new[] { "爬山很累" }, await ListTexts(c, ("MONTH", "5")));
        var r = await c.Ok("DiaryBIZ/FetchDiaryList", ("KEYWORD", "烟花"));
        Assert.Equal(1, r.GetProperty("Total").GetInt32());
        // USERNAME is the nickname sent at registration.
        Assert.Equal("测试", r.GetProperty("Data")[0].GetProperty("USERNAME").GetString());

        var years = (await c.Ok("DiaryBIZ/FetchDiaryYear")).GetProperty("Data").EnumerateArray().Select(y => y.GetProperty("value").GetInt32());
        // Years are distinct and newest first: the two 2023 diaries give one 2023 entry.
        Assert.Equal(new[] { 2023, 2021 }, years);
    }

    [Fact]
    public async Task Calendar_holds_the_months_own_diaries_and_needs_year_and_month()
    {
        var c = await Client.Register();
        await Add(c, "2023-05-06", "<p>五月</p>");
        await Add(c, "2023-05-20", "<p>五月二</p>");
        await Add(c, "2023-06-01", "<p>六月</p>");

        var data = (await c.Ok("DiaryBIZ/FetchDiaryCld", ("YEAR", "2023"), ("MONTH", "5"))).GetProperty("Data");
        // The calendar's order is not checked, so the dates are sorted before comparing.
        Assert.Equal(new[] { "2023-05-06", "2023-05-20" }, data.EnumerateArray().Select(d => d.GetProperty("DATE").GetString()).OrderBy(s => s));

        var noMonth = await c.Post("DiaryBIZ/FetchDiaryCld", ("YEAR", "2023"));
        // Without MONTH the answer is an empty body, which Call would fail to parse, so Post is
        // used.
        Assert.Equal("", await noMonth.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Import_inserts_every_row_of_the_sheet()
    {
        var c = await Client.Register();
        var file = Client.Xlsx(new[] { "日期", "内容" }, new[] { "2023-05-01", "第一篇" }, new[] { "2023-05-02", "第二篇" });
        var r = await c.UploadJson("DiaryBIZ/ImportDiaryHND", "d.xlsx", file);
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());
        // Both rows were inserted, and the list shows them newest first.
        Assert.Equal(new[] { "第二篇", "第一篇" }, await ListTexts(c));

        var bad = Client.Xlsx(new[] { "日期", "内容" }, new[] { "2023-05-03", "好的" }, new[] { "五月四日", "坏的" });
        r = await c.UploadJson("DiaryBIZ/ImportDiaryHND", "d.xlsx", bad);
        // Rows are counted from the first data row, so row 2 is the second data row, whose date
        // text cannot be parsed.
        Assert.Equal("第2行日期格式不对！", r.GetProperty("ErrorString").GetString());
        // Still two diaries, so the valid first row of the bad sheet was not inserted either.
        Assert.Equal(2, (await ListTexts(c)).Count);
    }

    [Fact]
    public async Task Export_gives_a_word_document_with_the_diary_text()
    {
        var c = await Client.Register();
        await Add(c, "2023-05-06", "<p>雨后彩虹</p>");
        await Add(c, "2022-05-06", "<p>去年的事</p>");

        var response = await c.Post("DiaryBIZ/DiaryExportHND", ("YEAR", "2023"));
        // The file name in Content-Disposition may be URL-encoded, so the header is decoded before
        // looking for .docx.
        Assert.Contains(".docx", WebUtility.UrlDecode(string.Join(";", response.Content.Headers.GetValues("Content-Disposition"))));
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        var xml = new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd();
        Assert.Contains("2023-05-06", xml);
        Assert.Contains("雨后彩虹", xml);
        // The YEAR filter keeps the 2022 diary out of the export.
        Assert.DoesNotContain("去年的事", xml);
    }
}
