/*
 * Drives the event endpoints end to end through Client. Each test registers a fresh user, so data
 * never crosses tests except where a second user is created on purpose. Types reads the user's
 * default type codes from the dictionary. Add builds on Types to create an event and return its
 * ID. View and ListTexts unwrap the first record or the CONTENT2 texts. Tests create events first
 * and then read them back through views, lists, the calendar or an exported workbook, so later
 * assertions depend on the earlier calls having succeeded.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>Events (EventBIZ.cs): types, reminders, lists, per-type blocks, calendar, soft delete, import/export.</summary>
public class EventTests
{
    /// <summary>
    /// Rows given to Client.Xlsx for the import endpoint supply their cells in this same column
    /// order.
    /// </summary>
    static readonly string[] ImportHeaders = { "事件描述", "发生时间", "事件大类", "事件小类" };

    /// <summary>The user's SJ codes of 待定 (top level) and 默认 (its child), from FetchEventDic.</summary>
    static async Task<(string big, string small)> Types(Client c)
    {
        // Only SJ entries are kept, because the same response also carries other dictionary kinds,
        // such as the CFLX repeat kinds checked in the dictionary test.
        var sj = (await c.Ok("EventBIZ/FetchEventDic")).GetProperty("Data").EnumerateArray()
            .Where(d => d.GetProperty("DICTYPECODE").GetString() == "SJ").ToList();
        var big = sj.Single(d => d.GetProperty("DICNAME").GetString() == "待定");
        var small = sj.Single(d => d.GetProperty("DICNAME").GetString() == "默认");
        // The child's PID must equal the parent's ID, so two entries that only share the expected
        // names but are not parent and child fail here before any test uses them.
        Assert.Equal(big.GetProperty("ID").GetInt32(), small.GetProperty("PID").GetInt32());
        // DICCODE is returned, not ID, because these codes are what the SJDL and SJXL fields take.
        return (big.GetProperty("DICCODE").GetString(), small.GetProperty("DICCODE").GetString());
    }

    /// <summary>
    /// The type codes are fetched again on every call, so each Add costs an extra dictionary
    /// request. Extra fields are appended after the defaults, which lets tests add STAR or the
    /// reminder fields.
    /// </summary>
    static async Task<int> Add(Client c, string time, string html, params (string, string)[] extra)
    {
        var (big, small) = await Types(c);
        // The HTML is URL-encoded before sending, and CONTENT2 comes back as plain text: "<p>开会
        // &lt;周报&gt;</p>" reads back as "开会 <周报>", with tags dropped and entities decoded.
        var fields = new List<(string, string)> { ("SJDL", big), ("SJXL", small), ("FSSJ", time), ("CONTENT", WebUtility.UrlEncode(html)), ("AUTHTYPE", "1") };
        fields.AddRange(extra);
        // The first element of Data is the new event's ID.
        return (await c.Ok("EventBIZ/AddEventHND", fields.ToArray())).GetProperty("Data")[0].GetInt32();
    }

    static async Task<JsonElement> View(Client c, params (string, string)[] fields) =>
        (await c.Ok("EventBIZ/ViewEventsHND", fields)).GetProperty("Data")[0];

    /// <summary>
    /// The texts keep the server's order, which the import test relies on to check newest-first
    /// listing.
    /// </summary>
    static async Task<List<string>> ListTexts(Client c, params (string, string)[] fields) =>
        (await c.Ok("EventBIZ/FetchEventList", fields)).GetProperty("Data").EnumerateArray().Select(e => e.GetProperty("CONTENT2").GetString()).ToList();

    /// <summary>
    /// Concatenates every XML part under xl/ (shared strings and sheets) into one string, so
    /// assertions can search for cell text without parsing the workbook.
    /// </summary>
    static string XlsxText(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes));
        var sb = new StringBuilder();
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("xl/") && e.FullName.EndsWith(".xml")))
            using (var r = new StreamReader(e.Open())) sb.Append(r.ReadToEnd());
        return sb.ToString();
    }

    [Fact]
    public async Task Dictionary_lists_the_users_event_types_and_the_repeat_kinds()
    {
        var c = await Client.Register();
        var data = (await c.Ok("EventBIZ/FetchEventDic")).GetProperty("Data").EnumerateArray().ToList();
        // The repeat kinds must come back exactly in this order, not merely all be present.
        Assert.Equal(new[] { "一次", "每周", "每月", "每年", "每天" },
            data.Where(d => d.GetProperty("DICTYPECODE").GetString() == "CFLX").Select(d => d.GetProperty("DICNAME").GetString()));
        var (big, _) = await Types(c);
        var dic = (await c.Ok("DicBIZ/FetchDicList", ("DICTYPE", "events"))).GetProperty("Data");
        Assert.Contains(dic.EnumerateArray(), d => d.GetProperty("DICCODE").GetInt32().ToString() == big && d.GetProperty("DICNAME").GetString() == "待定");
    }

    [Fact]
    public async Task Add_view_by_id_or_guid_and_edit_an_event()
    {
        var c = await Client.Register();
        // STAR is sent as "true" and read back as the integer 1.
        int id = await Add(c, "2023-05-06 09:00", "<p>开会 &lt;周报&gt;</p>", ("STAR", "true"));

        var e = await View(c, ("ID", id.ToString()));
        Assert.Equal("开会 <周报>", e.GetProperty("CONTENT2").GetString());
        Assert.Equal("待定", e.GetProperty("BIGTYPETEXT").GetString());
        Assert.Equal("默认", e.GetProperty("SMALLTYPETEXT").GetString());
        Assert.Equal("2023-05-06 09:00", e.GetProperty("WHENTIME").GetString());
        Assert.Equal(1, e.GetProperty("STAR").GetInt32());
        // Looking up by EVEGUID must reach the same record as looking up by ID.
        var byGuid = await View(c, ("GUID", e.GetProperty("EVEGUID").GetString()));
        Assert.Equal(id, byGuid.GetProperty("ID").GetInt32());

        var (big, small) = await Types(c);
        // Editing goes through the add endpoint with ID set. STAR is omitted and reads back as 0
        // below, so an edit replaces the flag rather than keeping the old value.
        await c.Ok("EventBIZ/AddEventHND", ("ID", id.ToString()), ("SJDL", big), ("SJXL", small), ("FSSJ", "2023-05-08 10:00"),
            ("CONTENT", "改期"), ("AUTHTYPE", "1"), ("AFFIXGUID", ""));
        e = await View(c, ("ID", id.ToString()));
        Assert.Equal("改期", e.GetProperty("CONTENT2").GetString());
        Assert.Equal("2023-05-08 10:00", e.GetProperty("WHENTIME").GetString());
        Assert.Equal(0, e.GetProperty("STAR").GetInt32());
    }

    [Fact]
    public async Task AddEvent_needs_a_type_a_time_and_content()
    {
        var c = await Client.Register();
        var (big, _) = await Types(c);
        // Each call omits one required field. Together the messages show that the server checks
        // the type first, then the time, then the content.
        Assert.Equal("请选择事件大类!", (await c.Call("EventBIZ/AddEventHND", ("FSSJ", "2023-05-06"), ("CONTENT", "x"))).GetProperty("ErrorString").GetString());
        Assert.Equal("请输入发生时间!", (await c.Call("EventBIZ/AddEventHND", ("SJDL", big), ("CONTENT", "x"))).GetProperty("ErrorString").GetString());
        Assert.Equal("请输入事件内容!", (await c.Call("EventBIZ/AddEventHND", ("SJDL", big), ("FSSJ", "2023-05-06"))).GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task A_weekly_reminder_is_listed_on_its_weekdays_within_its_range()
    {
        var c = await Client.Register();
        // This is a reminder with CFLX 2 on CFSEL days 1 and 3, active from TXKSSJ to TXJSSJ. Its
        // own time, 2023-04-01, lies before that range.
        int id = await Add(c, "2023-04-01 08:00", "<p>晨跑</p>", ("SFTX", "true"), ("CFLX", "2"), ("CFSEL", "1,3"),
            ("TXKSSJ", "2023-05-01"), ("TXJSSJ", "2023-05-31"));
        await Add(c, "2023-05-02 08:00", "<p>看牙</p>");

        var e = await View(c, ("ID", id.ToString()));
        Assert.Equal("每周", e.GetProperty("TXTYPETEXT").GetString());
        Assert.Equal("1,3", e.GetProperty("TXREP").GetString());

        // 2023-05-03 is a Wednesday, 05-02 a Tuesday; 06-07 is a Wednesday after the end date.
        Assert.Equal(new[] { "晨跑" }, await ListTexts(c, ("YEAR", "2023"), ("MONTH", "5"), ("DAY", "3")));
        Assert.Equal(new[] { "看牙" }, await ListTexts(c, ("YEAR", "2023"), ("MONTH", "5"), ("DAY", "2")));
        Assert.Empty(await ListTexts(c, ("YEAR", "2023"), ("MONTH", "6"), ("DAY", "7")));
        // With only YEAR and MONTH, events are listed by their own time. The reminder, dated in
        // April, is therefore absent from May even though it recurs there.
        Assert.Equal(new[] { "看牙" }, await ListTexts(c, ("YEAR", "2023"), ("MONTH", "5")));
        // A keyword alone, with no date, finds the reminder by its text.
        Assert.Equal(new[] { "晨跑" }, await ListTexts(c, ("KEYWORD", "晨")));
    }

    [Fact]
    public async Task Calendar_has_a_cell_per_day_with_events_and_recurring_reminders()
    {
        var c = await Client.Register();
        await Add(c, "2023-04-01 08:00", "<p>晨跑</p>", ("SFTX", "true"), ("CFLX", "2"), ("CFSEL", "1,3"), ("TXKSSJ", "2023-05-01"), ("TXJSSJ", "2023-05-31"));
        await Add(c, "2023-05-02 08:00", "<p>看牙</p>");

        var data = (await c.Ok("EventBIZ/FetcEventCld", ("YEAR", "2023"), ("MONTH", "5"))).GetProperty("Data");
        // There is one cell per day of May, so the events of day d sit at index d-1.
        Assert.Equal(31, data.GetArrayLength());
        List<string> Titles(JsonElement days, int day) =>
            days[day - 1].GetProperty("eventCldCellDataList").EnumerateArray().Select(x => x.GetProperty("TITLE").GetString()).ToList();
        // May 1 is a Monday and May 31 a Wednesday, so both carry the reminder. May 4 is a
        // Thursday and stays empty.
        Assert.Equal(new[] { "晨跑" }, Titles(data, 1));
        Assert.Equal(new[] { "看牙" }, Titles(data, 2));
        Assert.Equal(new[] { "晨跑" }, Titles(data, 31));
        Assert.Empty(Titles(data, 4));

        // CLDTYPE 2 leaves reminders out but keeps ordinary dated events.
        var noReminders = (await c.Ok("EventBIZ/FetcEventCld", ("YEAR", "2023"), ("MONTH", "5"), ("CLDTYPE", "2"))).GetProperty("Data");
        Assert.Empty(Titles(noReminders, 1));
        Assert.Equal(new[] { "看牙" }, Titles(noReminders, 2));
    }

    [Fact]
    public async Task Delete_is_soft_and_hides_the_event_from_lists_and_years()
    {
        var c = await Client.Register();
        int keep = await Add(c, "2022-05-06 09:00", "<p>留下</p>");
        int gone = await Add(c, "2023-05-06 09:00", "<p>删掉</p>");

        var other = await Client.Register();
        // Another user's delete of the same ID is refused as not found. The event must survive it,
        // since the owner deletes it below.
        Assert.Equal("未找到！", (await other.Call("EventBIZ/DelEventsHND", ("ID", gone.ToString()))).GetProperty("ErrorString").GetString());

        await c.Ok("EventBIZ/DelEventsHND", ("ID", gone.ToString()));
        var e = await View(c, ("ID", gone.ToString()));
        // The delete is soft: the record can still be viewed and is marked by BIGTYPE -100.
        Assert.Equal(-100, e.GetProperty("BIGTYPE").GetInt32());
        Assert.Equal(new[] { "留下" }, await ListTexts(c));
        // Only 2022 remains, because the deleted 2023 event no longer counts toward the year list.
        var years = (await c.Ok("EventBIZ/FetchEventYear")).GetProperty("Data").EnumerateArray().Select(y => y.GetProperty("value").GetInt32());
        Assert.Equal(new[] { 2022 }, years);
    }

    [Fact]
    public async Task Per_type_list_counts_each_top_level_type()
    {
        var c = await Client.Register();
        var (big, _) = await Types(c);
        // This adds a second top-level type to the user's events dictionary, and its returned code
        // is used directly as SJDL.
        var work = (await c.Ok("DicBIZ/AddDicHND", ("FLMC", "工作"), ("DICTYPE", "events"), ("SORT", "2"))).GetProperty("Data")[0].GetInt32();
        await Add(c, "2023-05-01 08:00", "<p>a</p>");
        await Add(c, "2023-05-02 08:00", "<p>b</p>");
        // No SJXL is sent, so an event may carry only a top-level type.
        await c.Ok("EventBIZ/AddEventHND", ("SJDL", work.ToString()), ("FSSJ", "2023-05-03 08:00"), ("CONTENT", "c"), ("AUTHTYPE", "1"));

        var r = await c.Ok("EventBIZ/FetchXiangXianEventList");
        // Reserve holds code#count pairs joined by commas: two events under the default type and
        // one under the new type.
        Assert.Equal($"{big}#2,{work}#1", r.GetProperty("Reserve").GetString());
        Assert.Equal(3, r.GetProperty("Data").GetArrayLength());
    }

    [Fact]
    public async Task Import_maps_type_names_and_refuses_unknown_ones()
    {
        var c = await Client.Register();
        var file = Client.Xlsx(ImportHeaders, new[] { "导入一", "2023-05-01 10:00", "待定", "默认" }, new[] { "导入二", "2023-05-02 11:00", "待定", "默认" });
        var r = await c.UploadJson("EventBIZ/ImportEventsHND", "e.xlsx", file);
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());
        var list = (await c.Ok("EventBIZ/FetchEventList")).GetProperty("Data");
        // The 05-02 row comes first because the list is newest first. The type names in the sheet
        // were resolved to this user's own codes.
        Assert.Equal(new[] { "导入二", "导入一" }, list.EnumerateArray().Select(e => e.GetProperty("CONTENT2").GetString()));
        Assert.Equal("待定", list[0].GetProperty("BIGTYPETEXT").GetString());

        var bad = Client.Xlsx(ImportHeaders, new[] { "x", "2023-05-03", "不存在", "默认" });
        r = await c.UploadJson("EventBIZ/ImportEventsHND", "e.xlsx", bad);
        // Rows are numbered from 1 for the first data row, and the header does not count.
        Assert.Equal("第1行未匹配到事件大类文本！", r.GetProperty("ErrorString").GetString());
        // The refused file inserted nothing, so only the two earlier imports remain.
        Assert.Equal(2, (await ListTexts(c)).Count);
    }

    [Fact]
    public async Task Export_leaves_out_deleted_events_and_imports_back()
    {
        var c = await Client.Register();
        await Add(c, "2023-05-06 14:30", "<p>保留</p>");
        int gone = await Add(c, "2023-05-07 09:00", "<p>删掉</p>");
        await c.Ok("EventBIZ/DelEventsHND", ("ID", gone.ToString()));

        var response = await c.Post("EventBIZ/EventsExportHND", ("YEAR", "2023"));
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The file name in Content-Disposition may be URL-encoded, so it is decoded before looking
        // for the extension.
        Assert.Contains(".xlsx", WebUtility.UrlDecode(string.Join(";", response.Content.Headers.GetValues("Content-Disposition"))));
        var text = XlsxText(bytes);
        Assert.Contains("2023-05-06 14:30", text);
        // The deleted event's date must not appear anywhere in the workbook.
        Assert.DoesNotContain("2023-05-07", text);

        var other = await Client.Register();
        // A different user imports the export. This works because every new user gets the same
        // default type names that the sheet carries.
        var r = await other.UploadJson("EventBIZ/ImportEventsHND", "export.xlsx", bytes);
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());
        var list = (await other.Ok("EventBIZ/FetchEventList")).GetProperty("Data");
        Assert.Equal(1, list.GetArrayLength());
        Assert.Equal("保留", list[0].GetProperty("CONTENT2").GetString());
        // The time survives the round trip down to the minute.
        Assert.Equal("2023-05-06 14:30", list[0].GetProperty("WHENTIME").GetString());
    }
}
