namespace Backend.Tests;

public class AccountTests
{
    [Fact]
    public async Task Register_gives_the_seeded_money_categories()
    {
        var c = await Client.Register();
        var r = await c.Ok("DicBIZ/FetchDicList", ("DICTYPE", "accounts"));
        var names = r.GetProperty("Data").EnumerateArray().Select(d => d.GetProperty("DICNAME").GetString()).ToList();
        Assert.Contains("收入", names);
        Assert.Contains("支出", names);
    }
}
