/*
 * Exercises the plan handlers over HTTP, each test starting from a freshly registered user so that
 * no other test's rows appear in its lists. Add, View and Names wrap the add, view and list calls
 * and return the new ID, the first Data element or the plan names in reply order. The tests edit,
 * view and soft-delete plans, set statuses and filter lists. They also cover sub-tasks, the
 * priority, year and calendar views, the to-do text, and Excel import and export. A second
 * registered user checks that another owner's plan is reported as not found.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>Plans and sub-tasks (PlanBIZ.cs): add, view, status, soft delete, list with counts, calendar, to-do, import/export.</summary>
public class PlanTests
{
    /// <summary>
    /// Ten import column titles; each row array given to Client.Xlsx is matched to them by
    /// position, so a row's seventh value falls under the seventh title, the priority text.
    /// </summary>
    static readonly string[] ImportHeaders = { "计划名称", "计划开始时间", "计划结束时间", "实际开始时间", "实际结束时间", "计划分类", "优先级别", "计划状态", "实际工时", "计划内容" };

    static async Task<int> Add(Client c, string name, params (string, string)[] extra)
    {
        // The name always goes first as JHMC, and the caller's extra fields follow it.
        var fields = new List<(string, string)> { ("JHMC", name) };
        fields.AddRange(extra);
        // Data[0] of the add reply holds the new plan's ID as a number.
        return (await c.Ok("PlanBIZ/AddPlanHND", fields.ToArray())).GetProperty("Data")[0].GetInt32();
    }

    static async Task<JsonElement> View(Client c, int id) =>
        (await c.Ok("PlanBIZ/ViewPlanHND", ("ID", id.ToString()))).GetProperty("Data")[0];

    /// <summary>
    /// Keeps the server's order, so callers comparing with an array also check the order.
    /// </summary>
    static async Task<List<string>> Names(Client c, params (string, string)[] fields) =>
        (await c.Ok("PlanBIZ/FetchPlanList", fields)).GetProperty("Data").EnumerateArray().Select(p => p.GetProperty("PLANNAME").GetString()).ToList();

    [Fact]
    public async Task Add_view_by_id_or_guid_and_edit_a_plan()
    {
        var c = await Client.Register();
        // Call rather than Ok is used because a failure is expected: a start time without JHMC is
        // rejected with this message.
        Assert.Equal("请输入计划名称!", (await c.Call("PlanBIZ/AddPlanHND", ("JHKSSJ", "2023-05-03"))).GetProperty("ErrorString").GetString());
        // CONTENT is sent URL-encoded, and the view returns it decoded, as the CONTENT check below
        // shows.
        int id = await Add(c, "写报告", ("JHKSSJ", "2023-05-03 14:30"), ("JHJSSJ", "2023-05-05 18:00"), ("YXJ", "2"),
            ("PLANTYPE", "工作"), ("CONTENT", WebUtility.UrlEncode("<p>周报</p>")), ("STAR", "true"));

        var p = await View(c, id);
        Assert.Equal("写报告", p.GetProperty("PLANNAME").GetString());
        // No JHZT was sent, so status 1 is the default for a new plan.
        Assert.Equal(1, p.GetProperty("PLANSTATUS").GetInt32());
        Assert.Equal(2, p.GetProperty("PRIORIRY_CODE").GetInt32());
        // Start times come back as "yyyy-MM-dd HH:mm", in 24-hour form at minute precision.
        Assert.Equal("2023-05-03 14:30", p.GetProperty("STARTTIME").GetString());
        Assert.Equal("<p>周报</p>", p.GetProperty("CONTENT").GetString());
        Assert.Equal("工作", p.GetProperty("PLANTYPE").GetString());
        // A plan added without PID is top-level, with PID 0.
        Assert.Equal(0, p.GetProperty("PID").GetInt32());
        var guid = p.GetProperty("PLANGUID").GetString();
        // A view by GUID instead of ID reaches the same row.
        Assert.Equal(id, (await c.Ok("PlanBIZ/ViewPlanHND", ("GUID", guid))).GetProperty("Data")[0].GetProperty("ID").GetInt32());

        // Sending an existing ID to the add handler edits that plan in place.
        await c.Ok("PlanBIZ/AddPlanHND", ("ID", id.ToString()), ("JHMC", "写总结"), ("JHZT", "2"));
        p = await View(c, id);
        Assert.Equal("写总结", p.GetProperty("PLANNAME").GetString());
        Assert.Equal(2, p.GetProperty("PLANSTATUS").GetInt32());
        // The GUID is kept through the edit, so the GUID-based delete still works afterwards.
        Assert.Equal(guid, p.GetProperty("PLANGUID").GetString());

        var other = await Client.Register();
        // For another user's plan, the view and the edit handler give different messages.
        Assert.Equal("未找到！", (await other.Call("PlanBIZ/ViewPlanHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());
        Assert.Equal("无此ID!", (await other.Call("PlanBIZ/AddPlanHND", ("ID", id.ToString()), ("JHMC", "抢"))).GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task Delete_takes_the_guid_and_is_soft()
    {
        var c = await Client.Register();
        int id = await Add(c, "要删的");
        await Add(c, "留下的");
        var guid = (await View(c, id)).GetProperty("PLANGUID").GetString();

        // Delete is keyed by GUID: the integer ID, sent in the same ID field, finds nothing.
        Assert.Equal("未找到！", (await c.Call("PlanBIZ/DelPlanHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());
        var other = await Client.Register();
        // The right GUID still fails for a user who does not own the plan.
        Assert.Equal("未找到！", (await other.Call("PlanBIZ/DelPlanHND", ("ID", guid))).GetProperty("ErrorString").GetString());

        await c.Ok("PlanBIZ/DelPlanHND", ("ID", guid));
        // The row survives deletion and can still be viewed, now with status -100.
        Assert.Equal(-100, (await View(c, id)).GetProperty("PLANSTATUS").GetInt32());
        // The default list leaves out the -100 row, so only the kept plan remains.
        Assert.Equal(new[] { "留下的" }, await Names(c));
    }

    [Fact]
    public async Task Status_is_set_only_to_0_to_3_and_only_by_the_owner()
    {
        var c = await Client.Register();
        int id = await Add(c, "状态");
        // This handler takes lowercase id and status fields, unlike the uppercase fields of the
        // add handler.
        await c.Ok("PlanBIZ/SetPlanStatusHND", ("id", id.ToString()), ("status", "3"));
        Assert.Equal(3, (await View(c, id)).GetProperty("PLANSTATUS").GetInt32());

        // -100, the value delete writes, is refused here; only 0 to 3 pass.
        Assert.Equal("status不在枚举中", (await c.Call("PlanBIZ/SetPlanStatusHND", ("id", id.ToString()), ("status", "-100"))).GetProperty("ErrorString").GetString());
        Assert.Equal("无status", (await c.Call("PlanBIZ/SetPlanStatusHND", ("id", id.ToString()))).GetProperty("ErrorString").GetString());
        var other = await Client.Register();
        Assert.Equal("未找到！", (await other.Call("PlanBIZ/SetPlanStatusHND", ("id", id.ToString()), ("status", "1"))).GetProperty("ErrorString").GetString());
        // Neither failed call above changed the stored status.
        Assert.Equal(3, (await View(c, id)).GetProperty("PLANSTATUS").GetInt32());
    }

    [Fact]
    public async Task List_counts_statuses_and_todays_plans()
    {
        var c = await Client.Register();
        // The test process's local date; the plan below counts as today's only if the server sees
        // the same date.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        await Add(c, "今日计划", ("JHZT", "1"), ("JHKSSJ", today), ("JHJSSJ", today), ("PLANTYPE", "工作"));
        await Add(c, "进行中", ("JHZT", "2"), ("JHKSSJ", "2023-01-01"), ("JHJSSJ", "2023-01-02"), ("PLANTYPE", "学习"));
        await Add(c, "已完成", ("JHZT", "3"));

        var r = await c.Ok("PlanBIZ/FetchPlanList");
        Assert.Equal(new[] { "今日计划", "进行中", "已完成" }, r.GetProperty("Data").EnumerateArray().Select(p => p.GetProperty("PLANNAME").GetString()));
        var counts = r.GetProperty("OBJ2");
        Assert.Equal(3, counts.GetProperty("RecordCount").GetInt32());
        // One plan each with status 1, 2 and 3 gives one in each status count.
        Assert.Equal(1, counts.GetProperty("NoStartCount").GetInt32());
        Assert.Equal(1, counts.GetProperty("GoingCount").GetInt32());
        Assert.Equal(1, counts.GetProperty("DoneCount").GetInt32());
        // Only the plan whose start and end are both today counts as today's to-do.
        Assert.Equal(1, counts.GetProperty("TodayTodoCount").GetInt32());
        Assert.Equal(3, r.GetProperty("Total").GetInt32());
        // Data2 holds the plan types in use; sorted because their order is not fixed, and the
        // typeless plan adds nothing.
        Assert.Equal(new[] { "学习", "工作" }, r.GetProperty("Data2").EnumerateArray().Select(x => x.GetString()).OrderBy(x => x));

        Assert.Equal(new[] { "进行中" }, await Names(c, ("JHZT", "2")));
        // KEYWORD matches part of the name: "完成" inside "已完成".
        Assert.Equal(new[] { "已完成" }, await Names(c, ("KEYWORD", "完成")));
        // JHZT 4 returns just the plan dated today, though no plan was stored with status 4.
        Assert.Equal(new[] { "今日计划" }, await Names(c, ("JHZT", "4")));
    }

    [Fact]
    public async Task Sub_tasks_are_listed_under_their_parent_only()
    {
        var c = await Client.Register();
        int parent = await Add(c, "父计划");
        await Add(c, "子任务", ("PID", parent.ToString()));

        // Without PID the list shows only top-level plans, hiding the sub-task.
        Assert.Equal(new[] { "父计划" }, await Names(c));
        var sub = await c.Ok("PlanBIZ/FetchPlanList", ("PID", parent.ToString()));
        Assert.Equal("子任务", Assert.Single(sub.GetProperty("Data").EnumerateArray()).GetProperty("PLANNAME").GetString());
        // With PID, MSG carries the parent's name and each row carries the parent's GUID.
        Assert.Equal("父计划", sub.GetProperty("MSG").GetString());
        Assert.Equal((await View(c, parent)).GetProperty("PLANGUID").GetString(), sub.GetProperty("Data")[0].GetProperty("PPLANGUID").GetString());
    }

    [Fact]
    public async Task Priority_view_gives_four_blocks()
    {
        var c = await Client.Register();
        await Add(c, "甲", ("YXJ", "1"));
        await Add(c, "乙", ("YXJ", "1"));
        await Add(c, "丙", ("YXJ", "3"));
        await Add(c, "无级别");

        var r = await c.Ok("PlanBIZ/FetchPlanList", ("XIANGXIAN", "true"));
        // Reserve counts plans per priority code 1 to 4: two with YXJ 1, none with 2, one with 3,
        // none with 4, giving "2,0,1,0"; the plan without a priority is in no count.
        Assert.Equal("2,0,1,0", r.GetProperty("Reserve").GetString());
        // Data also leaves out the plan without a priority; it is sorted here because its order is
        // not asserted.
        Assert.Equal(new[] { "丙", "乙", "甲" }, r.GetProperty("Data").EnumerateArray().Select(p => p.GetProperty("PLANNAME").GetString()).OrderBy(x => x));
    }

    [Fact]
    public async Task Years_come_from_the_start_time()
    {
        var c = await Client.Register();
        await Add(c, "a", ("JHKSSJ", "2021-03-01"));
        // Gives the two rows creation times at least a second apart.
        await Task.Delay(1000);
        await Add(c, "b", ("JHKSSJ", "2019-03-01"));
        var years = (await c.Ok("PlanBIZ/FetchPlanYear")).GetProperty("Data").EnumerateArray().Select(y => y.GetProperty("value").GetInt32());
        // The years are taken from JHKSSJ, and 2021 is listed before 2019.
        Assert.Equal(new[] { 2021, 2019 }, years);
    }

    [Fact]
    public async Task Calendar_spans_the_plans_days()
    {
        var c = await Client.Register();
        int id = await Add(c, "出差", ("JHKSSJ", "2023-05-03 09:00"), ("JHJSSJ", "2023-05-05 18:00"));
        await Add(c, "六月", ("JHKSSJ", "2023-06-03"), ("JHJSSJ", "2023-06-04"));

        var data = (await c.Ok("PlanBIZ/FetchPlanCld", ("YEAR", "2023"), ("MONTH", "5"))).GetProperty("Data");
        // One cell per day of May 2023, so day d sits at index d-1, as Cell uses.
        Assert.Equal(31, data.GetArrayLength());
        List<JsonElement> Cell(int day) => data[day - 1].GetProperty("planCldCellDataList").EnumerateArray().ToList();
        // Days 2 and 6 lie just outside the 3–5 May plan, and the June plan appears in no May
        // cell.
        Assert.Empty(Cell(2));
        Assert.Empty(Cell(6));
        Assert.All(new[] { 3, 4, 5 }, d => Assert.Equal(id, Assert.Single(Cell(d)).GetProperty("ID").GetInt32()));
        // ISSHOW is true on the plan's first day and false on the days it continues.
        Assert.True(Cell(3)[0].GetProperty("ISSHOW").GetBoolean());
        Assert.False(Cell(4)[0].GetProperty("ISSHOW").GetBoolean());
        // ROWINDEX 1 marks the row the continuing plan keeps on day 4.
        Assert.Equal(1, Cell(4)[0].GetProperty("ROWINDEX").GetInt32());

        // a plan covering the whole month, and one with a start but no end
        int across = await Add(c, "跨月", ("JHKSSJ", "2023-03-20"), ("JHJSSJ", "2023-05-01"));
        int startOnly = await Add(c, "只有开始", ("JHKSSJ", "2023-04-10"));
        data = (await c.Ok("PlanBIZ/FetchPlanCld", ("YEAR", "2023"), ("MONTH", "4"))).GetProperty("Data");
        // A plan from 20 March to 1 May appears on all 30 days of April.
        Assert.All(Enumerable.Range(1, 30), d => Assert.Contains(across, Cell(d).Select(p => p.GetProperty("ID").GetInt32())));
        // A plan with only a start time appears on its start day alone, so day 10 has two plans
        // and day 11 has only the cross-month one.
        Assert.Equal(new[] { across, startOnly }, Cell(10).Select(p => p.GetProperty("ID").GetInt32()).Order());
        Assert.Single(Cell(11));
    }

    [Fact]
    public async Task Todays_todo_numbers_plans_and_groups_sub_tasks_under_their_parent()
    {
        var c = await Client.Register();
        await Add(c, "独立任务", ("JHKSSJ", "2023-05-03"), ("JHJSSJ", "2023-05-05"));
        int parent = await Add(c, "大项目", ("JHKSSJ", "2023-05-01"), ("JHJSSJ", "2023-05-31"));
        await Add(c, "子任务", ("PID", parent.ToString()), ("JHKSSJ", "2023-05-04"), ("JHJSSJ", "2023-05-04"));

        var r = await c.Ok("PlanBIZ/FetchTodayTodoHND", ("DATE", "2023-05-04"));
        // Top-level plans are numbered "1." and "2.", and a sub-task is numbered "1)" on the line
        // after its parent; the parent spans the whole of May, so 4 May includes it. Each line
        // ends in \n.
        Assert.Equal("1.独立任务\n2.大项目\n1)子任务\n", r.GetProperty("Data")[0].GetString());

        r = await c.Call("PlanBIZ/FetchTodayTodoHND", ("DATE", "2023-06-10"));
        // A date with no plans gives this error instead of empty text.
        Assert.Equal("没有找到今日待办的计划任务！", r.GetProperty("ErrorString").GetString());
        // An unreadable date gives an empty response body; Post is used so the raw content can be
        // read.
        Assert.Equal("", await (await c.Post("PlanBIZ/FetchTodayTodoHND", ("DATE", "明天"))).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Imported_plans_map_names_and_delete_through_their_guid()
    {
        var c = await Client.Register();
        // The priority text "重要紧急" is stored as code 1, the status text "进行中" as 2, and work time
        // "3" as 3.
        var file = Client.Xlsx(ImportHeaders, new[] { "导入计划", "2023-05-01 09:00", "2023-05-02 18:00", "2023-05-01 10:00", "2023-05-02 17:00", "学习", "重要紧急", "进行中", "3", "内容" });
        var r = await c.UploadJson("PlanBIZ/ImportPlanHND", "p.xlsx", file);
        // The reply text is the assertion message, so a failed import shows its error.
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());

        var p = (await c.Ok("PlanBIZ/FetchPlanList")).GetProperty("Data")[0];
        Assert.Equal("导入计划", p.GetProperty("PLANNAME").GetString());
        Assert.Equal(1, p.GetProperty("PRIORIRY_CODE").GetInt32());
        Assert.Equal(2, p.GetProperty("PLANSTATUS").GetInt32());
        Assert.Equal(3, p.GetProperty("WORKTIME").GetInt32());
        // Imported plans get a GUID, so they can be deleted the same way as added ones.
        await c.Ok("PlanBIZ/DelPlanHND", ("ID", p.GetProperty("PLANGUID").GetString()));
        Assert.Empty(await Names(c));

        // the actual times may be left empty
        var noActual = Client.Xlsx(ImportHeaders, new[] { "未开工", "2023-05-01", "2023-05-02", "", "", "", "重要紧急", "进行中", "0", "" });
        Assert.True((await c.UploadJson("PlanBIZ/ImportPlanHND", "p.xlsx", noActual)).GetProperty("Success").GetBoolean());
        Assert.Equal(new[] { "未开工" }, await Names(c));

        // An unknown priority text rejects the file, and the message gives the row number,
        // counting the first data row as 1.
        var bad = Client.Xlsx(ImportHeaders, new[] { "坏的", "2023-05-01", "2023-05-02", "2023-05-01", "2023-05-02", "", "很急", "进行中", "1", "" });
        r = await c.UploadJson("PlanBIZ/ImportPlanHND", "p.xlsx", bad);
        Assert.Equal("第1行未匹配到优先级别文本！", r.GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task Export_names_priority_and_status_and_keeps_the_24_hour_time()
    {
        var c = await Client.Register();
        // Priority 2 should export as "重要不紧急", and the default status 1 as "未开始".
        await Add(c, "导出的计划", ("JHKSSJ", "2023-05-03 14:30"), ("JHJSSJ", "2023-05-05 18:00"), ("YXJ", "2"),
            ("CONTENT", WebUtility.UrlEncode("<p>导出的内容</p>")));
        // Adds a plan and soft-deletes it in one statement, so the export can be checked to leave
        // it out.
        await c.Ok("PlanBIZ/DelPlanHND", ("ID", (await View(c, await Add(c, "删掉的计划"))).GetProperty("PLANGUID").GetString()));

        var response = await c.Post("PlanBIZ/PlanExportHND", ("YEAR", DateTime.Now.Year.ToString()));
        // The header is URL-decoded before the search because a non-ASCII file name may be encoded
        // in it.
        Assert.Contains(".xlsx", WebUtility.UrlDecode(string.Join(";", response.Content.Headers.GetValues("Content-Disposition"))));
        // An xlsx file is a zip archive, so the text of every entry under xl/ is joined and
        // searched as one string.
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        var text = new StringBuilder();
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("xl/")))
            text.Append(new StreamReader(e.Open()).ReadToEnd());
        // The times should appear as 14:30 and 18:00, in 24-hour form.
        foreach (var s in new[] { "计划名称", "导出的计划", "2023-05-03 14:30", "2023-05-05 18:00", "重要不紧急", "未开始", "导出的内容" })
            Assert.Contains(s, text.ToString());
        Assert.DoesNotContain("删掉的计划", text.ToString());
    }
}
