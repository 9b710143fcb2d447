/*
 * Each case builds a header row and one data row as an .xlsx with Client.Xlsx, uploads the bytes
 * as two halves through DocBIZ/UploadHND, and then passes the two returned paths to one import
 * handler, which must answer with success. The second test checks that a new user's account
 * dictionary already holds the income and dining categories.
 */
namespace Backend.Tests;

/// <summary>The Upload*OKHND handlers: a spreadsheet sent in pieces through DocBIZ/UploadHND is merged and imported.</summary>
public class ChunkedImportTests
{
    [Theory]
    [InlineData("AccountBIZ/UploadAccountOKHND", "发生时间,记账大类,记账小类,发生金额,备注", "2023-05-06 10:00,支出,餐饮,12.5,午饭")]
    [InlineData("DiaryBIZ/UploadDiaryOKHND", "日期,内容", "2023-05-01,分块导入")]
    [InlineData("DocBIZ/UploadDocOKHND", "文档标题,文档分类,文档内容", "分块,工作,内容")]
    [InlineData("EventBIZ/UploadEventsOKHND", "事件描述,发生时间,事件大类,事件小类", "分块,2023-05-01 10:00,待定,默认")]
    [InlineData("PersonBIZ/UploadPersonOKHND", "姓名,性别,手机号,邮箱,个人简介,人员分类,生日", "分块,男,,,,,")]
    [InlineData("PlanBIZ/UploadPlanOKHND", "计划名称,计划开始时间,计划结束时间,实际开始时间,实际结束时间,计划分类,优先级别,计划状态,实际工时,计划内容",
        "分块,2023-05-01 09:00,2023-05-02 18:00,2023-05-01 10:00,2023-05-02 17:00,学习,重要紧急,进行中,3,内容")]
    public async Task A_spreadsheet_sent_in_pieces_is_merged_and_imported(string handler, string headers, string row)
    {
        var c = await Client.Register();
        byte[] file = Client.Xlsx(headers.Split(','), row.Split(','));
        // Integer division gives the extra byte of an odd length to the second slice; for example,
        // 1001 bytes split into 500 and 501, and the two slices together always make up the whole
        // file.
        int half = file.Length / 2;
        string tag = Guid.NewGuid().ToString("N");
        // The 0_ and 1_ prefixes on the shared tag mark each piece's position; the url in the
        // answer is where the piece was stored.
        string p0 = (await c.UploadJson("DocBIZ/UploadHND", "0_" + tag + ".part", file[..half])).GetProperty("url").GetString();
        string p1 = (await c.UploadJson("DocBIZ/UploadHND", "1_" + tag + ".part", file[half..])).GetProperty("url").GetString();

        // The pieces are joined with '|' in reverse order, second piece first, and the leading
        // slash of each url is removed.
        await c.Ok(handler, ("fnames", p1.TrimStart('/') + "|" + p0.TrimStart('/')), ("fullname", tag + ".xlsx"),
            ("affixguid", tag), ("affixbizid", "1"), ("pid", "0"));
    }

    [Fact]
    public async Task Account_dictionary_lists_the_money_categories()
    {
        var c = await Client.Register();
        var names = (await c.Ok("AccountBIZ/FetchAccountDic")).GetProperty("Data").EnumerateArray()
            .Select(d => d.GetProperty("DICNAME").GetString()).ToList();
        Assert.Contains("收入", names);
        Assert.Contains("餐饮", names);
    }
}
