/*
 * Tests the category (dictionary) handlers, which list the seeded system rows of each type
 * together with a user's own rows. The List helper puts DICTYPE first in every list call, and
 * AddDic returns the single ID from an add. The tests cover the seeded lists of a new user and
 * adding, editing and deleting a category with its owner checks. They also cover starring an
 * account book and refusing to delete a book that has entries.
 */
using System.Text.Json;

namespace Backend.Tests;

public class DicTests
{

    static async Task<List<JsonElement>> List(Client c, string type, params (string, string)[] more) =>
        Data(await c.Ok("DicBIZ/FetchDicList", more.Prepend(("DICTYPE", type)).ToArray())).ToList();

    static async Task<int> AddDic(Client c, params (string, string)[] fields) =>
        Data(await c.Ok("DicBIZ/AddDicHND", fields)).Single().GetInt32();

    /// <summary>
    /// ToDictionary throws on a repeated name, so every book name in the list has to be distinct.
    /// </summary>
    static Dictionary<string, int> Stars(List<JsonElement> books) =>
        books.ToDictionary(b => b.GetProperty("DICNAME").GetString(), b => b.GetProperty("ISSTAR").GetInt32());

    [Fact]
    public async Task Lists_map_the_type_names_to_own_and_system_rows()
    {
        var c = await Client.Register();
        var money = await List(c, "accounts");
        // Among the seeded money categories, dining sits under parent 15 and income is marked as a
        // system row.
        Assert.Equal(15, money.Single(d => d.GetProperty("DICNAME").GetString() == "餐饮").GetProperty("PID").GetInt32());
        Assert.Equal(1, money.Single(d => d.GetProperty("DICNAME").GetString() == "收入").GetProperty("ISSYS").GetInt32());
        Assert.Equal(new[] { "word", "excel", "图像", "pdf", "其他" }, (await List(c, "affix")).Select(d => d.GetProperty("DICNAME").GetString()));
        Assert.Equal("默认账本", (await List(c, "account_book")).Single().GetProperty("DICNAME").GetString());
        Assert.Equal(new[] { "工作", "学习", "生活" }, (await List(c, "doc")).Select(d => d.GetProperty("DICNAME").GetString()));
        // A known type with no rows gives an empty list, while an unknown type gives an empty
        // body, hence Post on the next lines.
        Assert.Empty(await List(c, "team"));
        var unknown = await c.Post("DicBIZ/FetchDicList", ("DICTYPE", "nosuch"));
        Assert.Equal("", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Add_view_edit_and_delete_a_category()
    {
        var c = await Client.Register();
        Assert.Equal("请输入分类名称!", Err(await c.Call("DicBIZ/AddDicHND", ("DICTYPE", "doc"))));
        // SORT must parse as a number; the name check comes first, so FLMC is sent here.
        Assert.Equal("排序号格式不对!", Err(await c.Call("DicBIZ/AddDicHND", ("DICTYPE", "doc"), ("FLMC", "x"), ("SORT", "第一"))));

        int id = await AddDic(c, ("DICTYPE", "doc"), ("FLMC", "项目"), ("SORT", "9"));
        int child = await AddDic(c, ("DICTYPE", "doc"), ("FLMC", "子项目"), ("PID", id.ToString()));
        var d = Data(await c.Ok("DicBIZ/ViewDicHND", ("ID", id.ToString()))).Single();
        Assert.Equal(id, d.GetProperty("DICCODE").GetInt32());
        Assert.Equal(9, d.GetProperty("DICORDER").GetInt32());
        // DICCODE equals the row's ID, and a row added without PID is top level with PID 0.
        Assert.Equal(0, d.GetProperty("PID").GetInt32());
        var list = await List(c, "doc");
        // Sort number 9 places the new row after the seeded doc types.
        Assert.Equal("项目", list.Last().GetProperty("DICNAME").GetString());
        Assert.Equal(id, list.Single(x => x.GetProperty("ID").GetInt32() == child).GetProperty("PID").GetInt32());
        // A keyword filters by name and flattens the tree.
        var found = (await List(c, "doc", ("KEYWORD", "子"))).Single();
        // With a keyword the matching child is returned alone, and its PID is reported as 0
        // instead of its parent's ID.
        Assert.Equal((child, 0), (found.GetProperty("ID").GetInt32(), found.GetProperty("PID").GetInt32()));

        await c.Ok("DicBIZ/AddDicHND", ("ID", id.ToString()), ("DICTYPE", "doc"), ("FLMC", "大项目"));
        Assert.Equal("大项目", Data(await c.Ok("DicBIZ/ViewDicHND", ("ID", id.ToString()))).Single().GetProperty("DICNAME").GetString());

        var other = await Client.Register();
        Assert.DoesNotContain(await List(other, "doc"), x => x.GetProperty("ID").GetInt32() == id);
        Assert.Equal("未找到！", Err(await other.Call("DicBIZ/ViewDicHND", ("ID", id.ToString()))));
        // Another user editing the row gets no-such-ID, while viewing or deleting it gives
        // not-found.
        Assert.Equal("无此ID!", Err(await other.Call("DicBIZ/AddDicHND", ("ID", id.ToString()), ("DICTYPE", "doc"), ("FLMC", "夺"))));
        Assert.Equal("未找到！", Err(await other.Call("DicBIZ/DelDicHND", ("ID", id.ToString()))));

        await c.Ok("DicBIZ/DelDicHND", ("ID", id.ToString()));
        Assert.Equal("未找到！", Err(await c.Call("DicBIZ/ViewDicHND", ("ID", id.ToString()))));
    }

    [Fact]
    public async Task Starring_a_book_makes_it_the_only_current_one()
    {
        var c = await Client.Register();
        await AddDic(c, ("DICTYPE", "account_book"), ("FLMC", "装修"), ("STAR", "0"));
        int trip = await AddDic(c, ("DICTYPE", "account_book"), ("FLMC", "旅行"), ("STAR", "1"));
        // Starring 旅行 leaves it as the only book with ISSTAR 1; the default book loses its star.
        Assert.Equal(new Dictionary<string, int> { ["默认账本"] = 0, ["旅行"] = 1, ["装修"] = 0 }, Stars(await List(c, "account_book")));
        // OBJ names the current book as "name|id".
        Assert.Equal("旅行|" + trip, (await c.Call("AccountBIZ/ViewAccountHND")).GetProperty("OBJ").GetString());

        await c.Ok("DicBIZ/AddDicHND", ("ID", trip.ToString()), ("DICTYPE", "account_book"), ("FLMC", "旅行"), ("STAR", "0"));
        // Unstarring the only starred book makes the default book current again.
        Assert.Equal(new Dictionary<string, int> { ["默认账本"] = 1, ["旅行"] = 0, ["装修"] = 0 }, Stars(await List(c, "account_book")));
    }

    [Fact]
    public async Task A_book_with_entries_cannot_be_deleted()
    {
        var c = await Client.Register();
        int used = await AddDic(c, ("DICTYPE", "account_book"), ("FLMC", "日常"));
        int unused = await AddDic(c, ("DICTYPE", "account_book"), ("FLMC", "空账本"));
        await c.Ok("AccountBIZ/AddAccountHND", ("JZDL", "2"), ("JZXL", "20"), ("FSSJ", "2024-03-01 12:00"), ("FSJE", "12.5"),
            ("BOOK", used.ToString()), ("CONTENT", "午饭"), ("AUTHTYPE", "1"));

        Assert.Equal("该账本下有数据，无法删除！", Err(await c.Call("DicBIZ/DelDicHND", ("ID", used.ToString()))));
        await c.Ok("DicBIZ/DelDicHND", ("ID", unused.ToString()));
        // Only the two test books are kept, because the list also holds the default book; the used
        // one survives.
        Assert.Equal(new[] { used }, (await List(c, "account_book")).Select(b => b.GetProperty("ID").GetInt32()).Where(i => i == used || i == unused));
    }
}
