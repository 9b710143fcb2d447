/*
 * Exercises per-record sharing: owner A saves records with an AUTHTYPE and a JSON grant list in
 * AUTH, and user B lists, opens and edits them. The helpers build grant JSON, create one record
 * per module and fetch each module's list. They all use the order diary, doc, event, account, so
 * index m names the same module in Views, AddFour and List. Access is checked from B's side
 * through Reserve, OPTYPE and refusals. It is also checked from A's side, where MSG holds the
 * grantee list as a JSON string.
 */
using System.Text.Json;

namespace Backend.Tests;

// Records of the four sharable modules (diary, doc, event, account entry), made by owner A and seen by B.
// Every record carries a unique tag in its text, so B's FW=2 lists (which include everybody's public
// records) are filtered to the test's own records by KEYWORD.
public class SharingTests
{
    /// <summary>
    /// Indexed by module in the same order AddFour creates records and List reads them. Reordering
    /// one array without the others would pair IDs with the wrong paths.
    /// </summary>
    static readonly string[] Views = { "DiaryBIZ/ViewDiaryHND", "DocBIZ/ViewDocHND", "EventBIZ/ViewEventsHND", "AccountBIZ/ViewAccountHND" };

    [Fact]
    public async Task A_read_grant_lists_and_opens_the_record_for_the_grantee_only_to_read()
    {
        var a = await Client.Register();
        var b = await Client.Register();
        int bId = await b.UserId();
        string tag = Tag();
        // AUTHTYPE 4 with a one-entry grant of OPTYPE 1 gives B the read-only access checked
        // below.
        int[] ids = await AddFour(a, tag, "4", Grant(bId, 1));

        for (int m = 0; m < 4; m++)
        {
            var row = Assert.Single(await List(b, m, tag));
            Assert.Equal(ids[m], row.GetProperty("ID").GetInt32());
            Assert.Equal(1, row.GetProperty("OPTYPE").GetInt32());

            var view = await b.Ok(Views[m], ("ID", ids[m].ToString()));
            // Reserve reports the caller's access level. The read grantee sees 1 here, the owner
            // sees 0 below, and a write grantee sees 2 in the next test.
            Assert.Equal("1", view.GetProperty("Reserve").GetString());
            Assert.Equal(ids[m], view.GetProperty("Data")[0].GetProperty("ID").GetInt32());
            // TYPE=1 opens for editing, which needs a write grant
            Assert.Equal("无权访问！", Err(await b.Call(Views[m], ("ID", ids[m].ToString()), ("TYPE", "1"))));

            var own = await a.Ok(Views[m], ("ID", ids[m].ToString()));
            Assert.Equal("0", own.GetProperty("Reserve").GetString());
            // The owner's view carries the grants as a JSON string in MSG, so it is parsed a
            // second time to check the single grantee.
            var grantee = Assert.Single(JsonDocument.Parse(own.GetProperty("MSG").GetString()).RootElement.EnumerateArray());
            Assert.Equal(bId, grantee.GetProperty("USERID").GetInt32());
            Assert.Equal("测试", grantee.GetProperty("USERNAME").GetString());
            Assert.Equal(1, grantee.GetProperty("OPTYPE").GetInt32());
        }
    }

    [Fact]
    public async Task Private_and_ungranted_records_are_hidden_from_others()
    {
        var a = await Client.Register();
        var b = await Client.Register();
        string tag = Tag();
        // Each module gets two records: AUTHTYPE 1 with no AUTH, and AUTHTYPE 4 with an empty
        // grant list. B sees neither, while A's own list holds both, hence the count of 2.
        int[] mine = await AddFour(a, tag, "1", null);
        int[] nobody = await AddFour(a, tag, "4", "[]");

        for (int m = 0; m < 4; m++)
        {
            Assert.Empty(await List(b, m, tag));
            Assert.Equal(2, (await List(a, m, tag)).Count);
            Assert.Equal("无权访问！", Err(await b.Call(Views[m], ("ID", mine[m].ToString()))));
            Assert.Equal("无权访问！", Err(await b.Call(Views[m], ("ID", nobody[m].ToString()))));
        }
        // nor can they be edited by others
        Assert.Equal("无权访问！", Err(await b.Call("DiaryBIZ/AddDiaryHND", ("ID", mine[0].ToString()), ("DATE", "2026-03-01"), ("CONTENT", "改"), ("AFFIXGUID", ""))));
        Assert.Equal("无权访问！", Err(await b.Call("DocBIZ/AddDocHND", ("ID", mine[1].ToString()), ("WDBT", "改"), ("CONTENT", "改"), ("AFFIXGUID", ""))));
        // Re-reading as A confirms that B's refused edits left the diary content and doc title
        // unchanged.
        Assert.Equal("日记" + tag, (await a.Ok(Views[0], ("ID", mine[0].ToString()))).GetProperty("Data")[0].GetProperty("CONTENT").GetString());
        Assert.Equal("文档" + tag, (await a.Ok(Views[1], ("ID", mine[1].ToString()))).GetProperty("Data")[0].GetProperty("TITLE").GetString());
    }

    [Fact]
    public async Task Editing_the_grants_replaces_them_and_private_removes_them()
    {
        var a = await Client.Register();
        var b = await Client.Register();
        int bId = await b.UserId();
        var diary = await a.Ok("DiaryBIZ/AddDiaryHND", ("DATE", "2026-03-02"), ("CONTENT", "共享"), ("AUTHTYPE", "4"), ("AUTH", Grant(bId, 1)));
        string id = diary.GetProperty("Data")[0].GetInt32().ToString();

        // Saving with a new AUTH replaces the earlier grant rather than adding to it, so the view
        // still has one grantee, now with OPTYPE 2.
        await a.Ok("DiaryBIZ/AddDiaryHND", ("ID", id), ("DATE", "2026-03-02"), ("CONTENT", "共享"), ("AFFIXGUID", ""),
            ("AUTHTYPE", "4"), ("AUTH", Grant(bId, 2)));
        var grantee = Assert.Single(Grantees(await a.Ok("DiaryBIZ/ViewDiaryHND", ("ID", id))));
        Assert.Equal(2, grantee.GetProperty("OPTYPE").GetInt32());
        // With OPTYPE 2, the TYPE=1 edit view opens for B and B's save succeeds, as A's reread of
        // the content shows.
        Assert.Equal("2", (await b.Ok("DiaryBIZ/ViewDiaryHND", ("ID", id), ("TYPE", "1"))).GetProperty("Reserve").GetString());
        await b.Ok("DiaryBIZ/AddDiaryHND", ("ID", id), ("DATE", "2026-03-02"), ("CONTENT", "乙改过"), ("AFFIXGUID", ""));
        Assert.Equal("乙改过", (await a.Ok("DiaryBIZ/ViewDiaryHND", ("ID", id))).GetProperty("Data")[0].GetProperty("CONTENT").GetString());

        // AUTHTYPE 1 with an empty list clears the grants, so B loses even read access.
        await a.Ok("DiaryBIZ/AddDiaryHND", ("ID", id), ("DATE", "2026-03-02"), ("CONTENT", "共享"), ("AFFIXGUID", ""),
            ("AUTHTYPE", "1"), ("AUTH", "[]"));
        Assert.Empty(Grantees(await a.Ok("DiaryBIZ/ViewDiaryHND", ("ID", id))));
        Assert.Equal("无权访问！", Err(await b.Call("DiaryBIZ/ViewDiaryHND", ("ID", id))));
    }

    /// <summary>
    /// The N format has no hyphens, so the tag is the prefix plus the first ten hex digits of a new
    /// GUID.
    /// </summary>
    static string Tag() => "sh" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Builds a one-element grant array. Its fixed user name is why the owner-side assertion
    /// expects that same name back.
    /// </summary>
    static string Grant(int userId, int opType) => $"[{{\"USERID\":{userId},\"USERNAME\":\"测试\",\"OPTYPE\":{opType}}}]";

    static List<JsonElement> Grantees(JsonElement view) => JsonDocument.Parse(view.GetProperty("MSG").GetString()).RootElement.EnumerateArray().ToList();

    /// <summary>Adds a diary, a doc, an event and an account entry with the given sharing; returns their IDs.</summary>
    static async Task<int[]> AddFour(Client a, string tag, string authType, string auth)
    {
        // An account entry needs a BOOK, so the code of the first starred account_book entry is
        // used. First throws if none is starred.
        string book = (await a.Ok("DicBIZ/FetchDicList", ("DICTYPE", "account_book"))).GetProperty("Data").EnumerateArray()
            .First(d => d.GetProperty("ISSTAR").GetInt32() == 1).GetProperty("DICCODE").GetInt32().ToString();
        var share = new List<(string, string)> { ("AUTHTYPE", authType) };
        // A null auth leaves AUTH out of the request entirely, which is different from sending the
        // empty array "[]".
        if (auth != null) share.Add(("AUTH", auth));
        var adds = new (string Path, (string, string)[] Fields)[]
        {
            ("DiaryBIZ/AddDiaryHND", new[] { ("DATE", "2026-03-01"), ("CONTENT", "日记" + tag) }),
            ("DocBIZ/AddDocHND", new[] { ("WDBT", "文档" + tag), ("CONTENT", "正文" + tag) }),
            ("EventBIZ/AddEventHND", new[] { ("SJDL", "1"), ("FSSJ", "2026-03-01 10:00"), ("CONTENT", "事件" + tag) }),
            ("AccountBIZ/AddAccountHND", new[] { ("JZDL", "2"), ("JZXL", "3"), ("FSSJ", "2026-03-01 10:00"), ("FSJE", "12.50"), ("BOOK", book), ("CONTENT", "记账" + tag) }),
        };
        var ids = new int[4];
        for (int m = 0; m < 4; m++)
            ids[m] = (await a.Ok(adds[m].Path, adds[m].Fields.Concat(share).ToArray())).GetProperty("Data")[0].GetInt32();
        return ids;
    }

    /// <summary>Rows of module m (0 diary, 1 doc, 2 event, 3 account) the caller sees with FW=2, filtered by tag.</summary>
    static async Task<List<JsonElement>> List(Client c, int m, string tag)
    {
        var paths = new[] { "DiaryBIZ/FetchDiaryList", "DocBIZ/FetchDocList", "EventBIZ/FetchEventList", "AccountBIZ/FetchAccountList" };
        // The same three fields go to all four list calls. KEYWORD narrows the FW=2 results to
        // this test's tagged records.
        var r = await c.Ok(paths[m], ("FW", "2"), ("KEYWORD", tag), ("BOOK", "0"));
        var data = r.GetProperty("Data");
        // The account list nests its rows under LIST inside the first Data element, while the
        // other three modules return their rows directly in Data.
        return (m == 3 ? data[0].GetProperty("LIST") : data).EnumerateArray().ToList();
    }


}
