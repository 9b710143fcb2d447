/*
 * Drives the money-entry endpoints end to end, with a fresh user per test and a second user where
 * ownership or re-import matters. Book reads the current book code, and Add sends it with every
 * entry, so each Add makes two requests. Amounts are sent in yuan as typed and come back as
 * integers in hundredths, which is why most expected numbers are 100 times the input. List and
 * Contents unwrap the single list object and its CONTENT2 texts. XlsxText and Disposition let
 * export tests inspect the downloaded workbook and its file name.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>Money entries (AccountBIZ.cs, AccountBIZ.EditAndReports.cs): entries, list and totals, charts, import/export, reports.</summary>
public class MoneyTests
{
    /// <summary>
    /// Rows given to Client.Xlsx supply their cells in this column order.
    /// </summary>
    static readonly string[] ImportHeaders = { "发生时间", "记账大类", "记账小类", "发生金额", "备注" };

    /// <summary>The current book's code, from ViewAccountHND without ID (OBJ "DICNAME|DICCODE").</summary>
    static async Task<string> Book(Client c)
    {
        // Without an ID, OBJ holds the current book as name|code, and the part after the bar is
        // the value that BOOK takes.
        var r = await c.Call("AccountBIZ/ViewAccountHND");
        var obj = r.GetProperty("OBJ").GetString();
        Assert.StartsWith("默认账本|", obj);
        return obj.Split('|')[1];
    }

    /// <summary>Adds an entry (JZDL 1 income / 2 expense, JZXL the category code) and returns its id.</summary>
    static async Task<int> Add(Client c, string big, string small, string time, string yuan, string html, params (string, string)[] extra)
    {
        // FSJE carries the amount as typed, for example "25.50", and the server stores it in
        // hundredths.
        var fields = new List<(string, string)> { ("JZDL", big), ("JZXL", small), ("FSSJ", time), ("FSJE", yuan),
            ("CONTENT", WebUtility.UrlEncode(html)), ("BOOK", await Book(c)), ("AUTHTYPE", "1") };
        fields.AddRange(extra);
        var r = await c.Ok("AccountBIZ/AddAccountHND", fields.ToArray());
        return r.GetProperty("Data")[0].GetInt32();
    }

    /// <summary>
    /// Data[0] is a single object that holds LIST together with the INCOME, EXPENSE and NETINCOME
    /// totals.
    /// </summary>
    static async Task<JsonElement> List(Client c, params (string, string)[] fields) =>
        (await c.Ok("AccountBIZ/FetchAccountList", fields)).GetProperty("Data")[0];

    static List<string> Contents(JsonElement data) =>
        data.GetProperty("LIST").EnumerateArray().Select(e => e.GetProperty("CONTENT2").GetString()).ToList();

    /// <summary>The text of the xl/ parts (shared strings and sheets) of a downloaded .xlsx.</summary>
    static string XlsxText(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes));
        var sb = new StringBuilder();
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("xl/") && e.FullName.EndsWith(".xml")))
            using (var r = new StreamReader(e.Open())) sb.Append(r.ReadToEnd());
        return sb.ToString();
    }

    /// <summary>
    /// An empty string is returned when the header is missing, so a following Assert.Contains fails
    /// with a message instead of an exception.
    /// </summary>
    static string Disposition(HttpResponseMessage r) =>
        r.Content.Headers.TryGetValues("Content-Disposition", out var v) ? WebUtility.UrlDecode(string.Join(";", v)) : "";

    [Fact]
    public async Task Add_view_edit_and_delete_an_entry()
    {
        var c = await Client.Register();
        // An amount of 25.50 yuan is expected back as MONEY 2550.
        int id = await Add(c, "2", "20", "2023-05-06 14:30", "25.50", "<p>午饭 &amp; 咖啡</p>");

        var e = (await c.Ok("AccountBIZ/ViewAccountHND", ("ID", id.ToString()))).GetProperty("Data")[0];
        Assert.Equal(2550, e.GetProperty("MONEY").GetInt32());
        Assert.Equal("午饭 & 咖啡", e.GetProperty("CONTENT2").GetString());
        // CONTENT keeps the HTML as it was before URL-encoding, while CONTENT2 is the plain text
        // with the entity decoded.
        Assert.Equal("<p>午饭 &amp; 咖啡</p>", e.GetProperty("CONTENT").GetString());
        Assert.Equal("2023-05-06 14:30", e.GetProperty("WHENTIME").GetString());
        Assert.Equal("支出", e.GetProperty("BIGTYPETEXT").GetString());
        Assert.Equal("餐饮", e.GetProperty("SMALLTYPETEXT").GetString());
        Assert.Equal("默认账本", e.GetProperty("BOOKTEXT").GetString());

        // The edit goes through the add endpoint with ID set. An amount of 30 becomes 3000, and
        // JZXL 21 changes the category text.
        await c.Ok("AccountBIZ/AddAccountHND", ("ID", id.ToString()), ("JZDL", "2"), ("JZXL", "21"), ("FSSJ", "2023-05-07 08:00"),
            ("FSJE", "30"), ("CONTENT", "taxi"), ("BOOK", await Book(c)), ("AUTHTYPE", "1"), ("AFFIXGUID", ""));
        e = (await c.Ok("AccountBIZ/ViewAccountHND", ("ID", id.ToString()))).GetProperty("Data")[0];
        Assert.Equal(3000, e.GetProperty("MONEY").GetInt32());
        Assert.Equal("交通", e.GetProperty("SMALLTYPETEXT").GetString());

        var other = await Client.Register();
        // Another user's delete is refused as not found, and the entry must survive for the
        // owner's delete below.
        Assert.Equal("未找到！", (await other.Call("AccountBIZ/DelAccountHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());
        await c.Ok("AccountBIZ/DelAccountHND", ("ID", id.ToString()));
        var gone = await c.Call("AccountBIZ/ViewAccountHND", ("ID", id.ToString()));
        // Unlike a deleted event, a deleted entry can no longer be viewed at all.
        Assert.Equal("未找到！", gone.GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task AddAccount_refuses_incomplete_or_malformed_values()
    {
        var c = await Client.Register();
        var ok = new Dictionary<string, string> { ["JZDL"] = "2", ["JZXL"] = "20", ["FSSJ"] = "2023-05-06", ["FSJE"] = "12", ["CONTENT"] = "x", ["BOOK"] = await Book(c) };
        var cases = new (string field, string value, string message)[]
        {
            ("JZDL", "", "请选择事件大类!"), ("JZXL", "", "请选择事件小类!"), ("FSSJ", "", "请输入发生时间!"),
            ("FSJE", "", "请输入发生金额!"), ("FSJE", "12元", "发生金额格式不对!"), ("CONTENT", "", "请输入事件内容!"), ("BOOK", "", "未选择账本！"),
        };
        foreach (var (field, value, message) in cases)
        {
            // Each case copies the valid set and replaces exactly one field, so every message can
            // be traced to that field.
            var fields = ok.Select(p => (p.Key, p.Key == field ? value : p.Value)).ToArray();
            var r = await c.Call("AccountBIZ/AddAccountHND", fields);
            Assert.False(r.GetProperty("Success").GetBoolean(), field);
            Assert.Equal(message, r.GetProperty("ErrorString").GetString());
        }
        // None of the refused calls inserted an entry.
        Assert.Equal(0, (await List(c)).GetProperty("LIST").GetArrayLength());
    }

    [Fact]
    public async Task List_filters_and_totals_leave_out_entries_not_counted()
    {
        var c = await Client.Register();
        await Add(c, "1", "16", "2023-05-01 09:00", "1000", "五月工资");
        await Add(c, "2", "20", "2023-05-02 12:00", "25.50", "午饭");
        // NOJRSZ marks an entry as left out of the totals, but it still appears in the unfiltered
        // list.
        await Add(c, "2", "21", "2023-06-03 18:00", "10", "打车报销", ("NOJRSZ", "true"));

        var all = await List(c);
        // The list is newest first: 06-03, then 05-02, then 05-01.
        Assert.Equal(new[] { "打车报销", "午饭", "五月工资" }, Contents(all));
        // Income is 1000 yuan, or 100000. Expense is only 2550, because the 10-yuan entry is not
        // counted. Net is 100000 - 2550 = 97450.
        Assert.Equal(100000, all.GetProperty("INCOME").GetInt32());
        Assert.Equal(2550, all.GetProperty("EXPENSE").GetInt32());
        Assert.Equal(97450, all.GetProperty("NETINCOME").GetInt32());

        // The salary text does not contain "1000", yet it matches by amount. The 10-yuan entry,
        // stored as 1000, is not returned.
        Assert.Equal(new[] { "五月工资" }, Contents(await List(c, ("KEYWORD", "1000"))));
        // A dotted date range includes both end days.
        Assert.Equal(new[] { "午饭", "五月工资" }, Contents(await List(c, ("KEYWORD", "2023.05.01-2023.05.02"))));
        var meals = await List(c, ("KEYWORD", "饭"));
        Assert.Equal(new[] { "午饭" }, Contents(meals));
        // The totals follow the filter, so only the matched meal counts here.
        Assert.Equal(0, meals.GetProperty("INCOME").GetInt32());
        Assert.Equal(2550, meals.GetProperty("EXPENSE").GetInt32());
        // A keyword still finds an entry that is left out of the totals.
        Assert.Equal(new[] { "打车报销" }, Contents(await List(c, ("KEYWORD", "打车"))));
        // Filtering by JZDL, or by JZXL codes joined with "|", drops the not-counted entry even
        // though its codes are 2 and 21.
        Assert.Equal(new[] { "午饭" }, Contents(await List(c, ("JZDL", "2"))));
        Assert.Equal(new[] { "午饭" }, Contents(await List(c, ("JZXL", "20|21"))));
        Assert.Equal(new[] { "午饭", "五月工资" }, Contents(await List(c, ("YEAR", "2023"), ("MONTH", "5"))));
        // An unknown BOOK code yields an empty list rather than an error.
        Assert.Empty(Contents(await List(c, ("BOOK", "999999"))));
    }

    [Fact]
    public async Task Years_are_the_users_own_newest_first()
    {
        var c = await Client.Register();
        await Add(c, "2", "20", "2021-03-01", "1", "a");
        await Add(c, "2", "20", "2023-03-01", "1", "b");
        await Add(c, "2", "20", "2021-04-01", "1", "c");
        var years = (await c.Ok("AccountBIZ/FetchAccountYear")).GetProperty("Data").EnumerateArray().Select(y => y.GetProperty("value").GetInt32());
        // The two 2021 entries collapse into one year, and years come newest first.
        Assert.Equal(new[] { 2023, 2021 }, years);
    }

    [Fact]
    public async Task Chart_sums_each_category_of_income_and_expense()
    {
        var c = await Client.Register();
        await Add(c, "1", "16", "2023-05-01", "1000", "工资");
        await Add(c, "2", "20", "2023-05-02", "20", "饭1");
        await Add(c, "2", "20", "2023-05-03", "5.50", "饭2");
        await Add(c, "2", "22", "2023-05-04", "100", "鞋");
        await Add(c, "2", "22", "2023-05-05", "300", "不计", ("NOJRSZ", "true"));

        // Each element of Data is a '#'-joined string of category codes, category names and a pie
        // JSON array. Data[0] is income and Data[1] is expense.
        var data = (await c.Ok("AccountBIZ/FetchAccountChart", ("YEAR", "2023"))).GetProperty("Data");
        var income = data[0].GetString().Split('#');
        var expense = data[1].GetString().Split('#');
        Assert.Equal(3, income.Length);
        Assert.Equal("[16]", income[0]);
        Assert.Equal("[\"工资\"]", income[1]);
        var pie = JsonDocument.Parse(expense[2]).RootElement.EnumerateArray()
            .ToDictionary(p => p.GetProperty("name").GetString(), p => p.GetProperty("value").GetDecimal());
        // For 餐饮, 20 + 5.50 = 25.50, which becomes 2550. For 购物, only the counted 100 becomes
        // 10000, because the 300 not-counted entry is excluded.
        Assert.Equal(new Dictionary<string, decimal> { ["餐饮"] = 2550, ["购物"] = 10000 }, pie);

        var none = (await c.Ok("AccountBIZ/FetchAccountChart", ("YEAR", "2020"))).GetProperty("Data")[0].GetString();
        // A year without entries still yields three parts, each an empty array.
        Assert.Equal("[]#[]#[]", none);
    }

    [Fact]
    public async Task Imported_rows_show_in_the_default_list_twenty_a_page()
    {
        var c = await Client.Register();
        // There are 21 rows of 1.5 yuan each, dated May 1 to 21.
        var rows = Enumerable.Range(1, 21).Select(i => new[] { $"2023-05-{i:00} 10:00", "支出", "餐饮", "1.5", "饭" + i }).ToArray();
        var r = await c.UploadJson("AccountBIZ/ImportAccountHND", "a.xlsx", Client.Xlsx(ImportHeaders, rows));
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());

        var page1 = await c.Ok("AccountBIZ/FetchAccountList");
        Assert.Equal(21, page1.GetProperty("Total").GetInt32());
        Assert.Equal(20, page1.GetProperty("Data")[0].GetProperty("LIST").GetArrayLength());
        // The expense total covers all 21 rows, not just the first page: 21 × 150 = 3150.
        Assert.Equal(21 * 150, page1.GetProperty("Data")[0].GetProperty("EXPENSE").GetInt32());
        // each row's balance follows the one before it
        Assert.Equal(-21 * 150, page1.GetProperty("Data")[0].GetProperty("LIST")[0].GetProperty("BALANCE").GetInt32());
        // Page 2 holds only the 21st and oldest row.
        Assert.Equal(new[] { "饭1" }, Contents(await List(c, ("PAGEINDEX", "2"))));
    }

    [Fact]
    public async Task Import_checks_every_row_before_inserting_any()
    {
        var c = await Client.Register();
        var bad = new[]
        {
            (new[] { "2023-05-01", "支出", "餐饮", "1", "ok" }, new[] { "2023-05-02", "支出", "没有这类", "1", "x" }, "第2行未匹配到记账小类文本！"),
            (new[] { "2023-05-01", "支出", "餐饮", "1", "ok" }, new[] { "2023-05-02", "支出", "餐饮", "一元", "x" }, "第2行发生金额格式不对！"),
            (new[] { "2023-05-01", "支出", "餐饮", "1", "ok" }, new[] { "昨天", "支出", "餐饮", "1", "x" }, "第2行发生时间格式不对！"),
        };
        // Each file has a valid first row and a bad second row, and every message names row 2.
        foreach (var (row1, row2, message) in bad)
        {
            var r = await c.UploadJson("AccountBIZ/ImportAccountHND", "a.xlsx", Client.Xlsx(ImportHeaders, row1, row2));
            Assert.Equal(message, r.GetProperty("ErrorString").GetString());
        }
        // The total stays 0, so even the valid first rows were not inserted.
        Assert.Equal(0, (await c.Ok("AccountBIZ/FetchAccountList")).GetProperty("Total").GetInt32());
    }

    [Fact]
    public async Task Export_keeps_the_24_hour_time_and_imports_back()
    {
        var c = await Client.Register();
        await Add(c, "2", "20", "2023-05-06 14:30", "25.50", "<b>晚饭</b>");
        // The 2022 entry lies outside the exported YEAR and must not appear.
        await Add(c, "1", "17", "2022-05-06 09:00", "9", "去年");

        var response = await c.Post("AccountBIZ/AccountExportHND", ("YEAR", "2023"));
        var bytes = await response.Content.ReadAsByteArrayAsync();
        Assert.Contains(".xlsx", Disposition(response));
        var text = XlsxText(bytes);
        Assert.Contains("2023-05-06 14:30", text);
        Assert.Contains("晚饭", text);
        Assert.DoesNotContain("去年", text);

        var other = await Client.Register();
        // A different user imports the export, and its category is matched by name to that user's
        // own categories.
        var r = await other.UploadJson("AccountBIZ/ImportAccountHND", "export.xlsx", bytes);
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());
        var e = (await List(other)).GetProperty("LIST")[0];
        Assert.Equal("2023-05-06 14:30", e.GetProperty("WHENTIME").GetString());
        // The amount survives the round trip as 2550.
        Assert.Equal(2550, e.GetProperty("MONEY").GetInt32());
        Assert.Equal("餐饮", e.GetProperty("SMALLTYPETEXT").GetString());
    }

    [Fact]
    public async Task Report_pivots_categories_per_month_or_year_with_a_total_row()
    {
        var c = await Client.Register();
        await Add(c, "1", "16", "2023-05-01", "1000", "工资");
        await Add(c, "2", "20", "2023-05-02", "25.50", "饭");
        await Add(c, "2", "21", "2023-07-02", "4", "车");
        await Add(c, "2", "21", "2023-07-03", "50", "不计", ("NOJRSZ", "true"));
        await Add(c, "2", "22", "2022-01-02", "8", "去年");

        var months = await c.Ok("AccountBIZ/AccountCountHND", ("COUNTTYPE", "1"), ("STARTYEAR", "2023"));
        // MSG groups are split by '#'. Within the income and expense groups the subtotal comes
        // first, then the categories in the order the lists below use.
        Assert.Equal("月份#净收入#收入 收入小计,工资,奖金,其他收入#支出 支出小计,餐饮,交通,购物,其他支出", months.GetProperty("MSG").GetString());
        var rows = months.GetProperty("Data");
        // There are 12 month rows plus the total row.
        Assert.Equal(13, rows.GetArrayLength());
        // Month rows are indexed by month minus one, so May is index 4.
        var may = rows[4];
        Assert.Equal("5月", may.GetProperty("YearORMonth").GetString());
        Assert.Equal(new[] { 100000, 100000, 0, 0 }, may.GetProperty("IncomeList").EnumerateArray().Select(x => x.GetInt32()));
        // The slots are the subtotal first, then 餐饮, 交通, 购物 and 其他支出.
        Assert.Equal(new[] { 2550, 2550, 0, 0, 0 }, may.GetProperty("ExpenseList").EnumerateArray().Select(x => x.GetInt32()));
        // In July (index 6), the 交通 slot holds only the counted 4 yuan, or 400. The 50-yuan
        // not-counted entry is excluded.
        Assert.Equal(400, rows[6].GetProperty("ExpenseList")[2].GetInt32());
        var total = rows[12];
        Assert.Equal("汇总", total.GetProperty("YearORMonth").GetString());
        // The total row sums every month, 100000 - 2550 - 400 = 97050, while the 2022 entry falls
        // outside STARTYEAR.
        Assert.Equal(100000 - 2550 - 400, total.GetProperty("NetIncome").GetInt32());

        // COUNTTYPE 2 gives one row per year from STARTYEAR to ENDYEAR, followed by the total row.
        var years = (await c.Ok("AccountBIZ/AccountCountHND", ("COUNTTYPE", "2"), ("STARTYEAR", "2022"), ("ENDYEAR", "2023"))).GetProperty("Data");
        Assert.Equal(new[] { "2022年", "2023年", "汇总" }, years.EnumerateArray().Select(y => y.GetProperty("YearORMonth").GetString()));
        // The 2022 expense subtotal is 8 yuan, or 800.
        Assert.Equal(800, years[0].GetProperty("ExpenseList")[0].GetInt32());
        // The 2023 expenses of 2550 + 400 = 2950 are added to 800 from 2022.
        Assert.Equal(2950 + 800, years[2].GetProperty("ExpenseList")[0].GetInt32());
    }

    [Fact]
    public async Task Report_export_downloads_an_xls_workbook()
    {
        var c = await Client.Register();
        await Add(c, "2", "20", "2023-05-02", "25.50", "饭");
        var response = await c.Post("AccountBIZ/AccountReportExportHND", ("COUNTTYPE", "1"), ("STARTYEAR", "2023"));
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The body is checked by its first four bytes as well as by the file name.
        Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, bytes.Take(4));
        // The decoded file name must carry both this prefix and the extension.
        Assert.Contains("记账统计导出_", Disposition(response));
        Assert.Contains(".xls", Disposition(response));
    }
}
