/*
 * Tests the document handlers as users that each test has just registered. Document types are
 * looked up by name in the user's own doc dictionary, and their DICCODE is passed as WDFL when
 * adding. The tests cover adding and editing with access checks, list filters, the
 * type-to-document tree and spreadsheet import. Exports are checked by opening the returned .docx
 * as a zip and by reading the PDF back with pdftotext.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace Backend.Tests;

public class DocTests
{

    /// <summary>The code of the user's own document type (WJLX) of that name.</summary>
    static async Task<int> DocType(Client c, string name) =>
        Data(await c.Ok("DicBIZ/FetchDicList", ("DICTYPE", "doc"))).First(d => d.GetProperty("DICNAME").GetString() == name)
            .GetProperty("DICCODE").GetInt32();

    static async Task<int> AddDoc(Client c, string title, string html, int type) =>
        Data(await c.Ok("DocBIZ/AddDocHND", ("WDBT", title), ("WDFL", type.ToString()), ("AUTHTYPE", "1"),
            ("CONTENT", WebUtility.UrlEncode(html)))).First().GetInt32();

    static async Task<byte[]> Download(HttpResponseMessage response, string extension)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A missing header becomes "", so the extension check that follows fails instead of
        // throwing.
        string disposition = response.Content.Headers.ContentDisposition?.ToString() ?? "";
        Assert.Contains(extension, disposition);
        return await response.Content.ReadAsByteArrayAsync();
    }

    static string DocumentXml(byte[] docx)
    {
        using var zip = new ZipArchive(new MemoryStream(docx));
        // A docx keeps its body in word/document.xml; if that entry is missing, the null-forgiving
        // Open throws.
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task Add_view_edit_and_delete_a_document()
    {
        var c = await Client.Register();
        // Without WDBT the add is refused with the title-required error.
        var missing = await c.Call("DocBIZ/AddDocHND", ("WDFL", "0"), ("AUTHTYPE", "1"));
        Assert.False(missing.GetProperty("Success").GetBoolean());
        Assert.Equal("请输入文档标题!", missing.GetProperty("ErrorString").GetString());

        int id = await AddDoc(c, "周报", "<p>本周&nbsp;完成<b>接口</b></p>", await DocType(c, "学习"));
        var doc = Data(await c.Ok("DocBIZ/ViewDocHND", ("ID", id.ToString()))).Single();
        Assert.Equal("周报", doc.GetProperty("TITLE").GetString());
        Assert.Equal("学习", doc.GetProperty("DOCTYPETEXT").GetString());
        Assert.Equal("<p>本周&nbsp;完成<b>接口</b></p>", doc.GetProperty("CONTENT").GetString());
        // CONTENT keeps the HTML as sent, while CONTENT2 drops the tags and turns &nbsp; into a
        // space, giving "本周 完成接口".
        Assert.Equal("本周 完成接口", doc.GetProperty("CONTENT2").GetString());

        await c.Ok("DocBIZ/AddDocHND", ("ID", id.ToString()), ("WDBT", "月报"), ("WDFL", (await DocType(c, "工作")).ToString()),
            ("AUTHTYPE", "1"), ("AFFIXGUID", ""), ("CONTENT", WebUtility.UrlEncode("<p>新内容</p>")));
        doc = Data(await c.Ok("DocBIZ/ViewDocHND", ("ID", id.ToString()))).Single();
        Assert.Equal("月报", doc.GetProperty("TITLE").GetString());
        Assert.Equal("工作", doc.GetProperty("DOCTYPETEXT").GetString());
        Assert.Equal("新内容", doc.GetProperty("CONTENT2").GetString());

        var other = await Client.Register();
        // Another user gets no-permission when viewing the document, but not-found when deleting
        // it.
        Assert.Equal("无权访问！", (await other.Call("DocBIZ/ViewDocHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());
        Assert.Equal("未找到！", (await other.Call("DocBIZ/DelDocHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());

        await c.Ok("DocBIZ/DelDocHND", ("ID", id.ToString()));
        Assert.Equal("未找到！", (await c.Call("DocBIZ/ViewDocHND", ("ID", id.ToString()))).GetProperty("ErrorString").GetString());
    }

    [Fact]
    public async Task List_filters_by_keyword_and_type_and_years_show_this_year()
    {
        var c = await Client.Register();
        int work = await DocType(c, "工作"), study = await DocType(c, "学习");
        int a = await AddDoc(c, "预算草案", "<p>无关</p>", work);
        int b = await AddDoc(c, "杂记", "<p>明年预算</p>", study);
        await AddDoc(c, "杂记二", "<p>无关</p>", work);

        var r = await c.Ok("DocBIZ/FetchDocList", ("KEYWORD", "预算"));
        // The keyword matches a by its title and b by its content, but not the third document; IDs
        // are sorted because the order is not checked.
        Assert.Equal(new[] { a, b }, Data(r).Select(d => d.GetProperty("ID").GetInt32()).OrderBy(i => i));
        Assert.Equal(2, r.GetProperty("Total").GetInt32());
        Assert.Equal("工作", Data(r).Single(d => d.GetProperty("ID").GetInt32() == a).GetProperty("DOCTYPETEXT").GetString());
        Assert.Equal("测试", Data(r).First().GetProperty("USERNAME").GetString());

        r = await c.Ok("DocBIZ/FetchDocList", ("DOCTYPE", study.ToString()));
        Assert.Equal(b, Data(r).Single().GetProperty("ID").GetInt32());

        var years = Data(await c.Ok("DocBIZ/FetchDocYear")).Select(y => y.GetProperty("value").GetInt32());
        // All three documents were just added, and the only year listed is the current one.
        Assert.Equal(new[] { DateTime.Now.Year }, years);
    }

    [Fact]
    public async Task Tree_puts_documents_under_their_type_nodes()
    {
        var c = await Client.Register();
        int study = await DocType(c, "学习");
        int id = await AddDoc(c, "笔记", "<p>x</p>", study);
        var r = await c.Ok("DocBIZ/FetchDicDocList");
        var nodes = Data(r).ToList();
        var typeNode = nodes.Single(n => n.GetProperty("NAME").GetString() == "学习");
        // A document's node ID is the negated document ID, with the real one in REALID; for
        // example, document 42 becomes node -42, which keeps it apart from the type node IDs.
        var leaf = nodes.Single(n => n.GetProperty("REALID").GetInt32() == id && n.GetProperty("ID").GetInt32() == -id);
        Assert.Equal("笔记", leaf.GetProperty("NAME").GetString());
        Assert.Equal(typeNode.GetProperty("ID").GetInt32(), leaf.GetProperty("PID").GetInt32());
        // The type node's BAK holds the type code as a string.
        Assert.Equal(study.ToString(), typeNode.GetProperty("BAK").GetString());
        // Total counts documents only, not type nodes.
        Assert.Equal(1, r.GetProperty("Total").GetInt32());

        r = await c.Ok("DocBIZ/FetchDicDocList", ("KEYWORD", "没有这个词"));
        Assert.Equal(0, r.GetProperty("Total").GetInt32());
        // With no matching document, Total is 0 but the type nodes are still returned.
        Assert.Contains(Data(r), n => n.GetProperty("NAME").GetString() == "学习");
    }

    [Fact]
    public async Task Import_maps_type_names_and_refuses_a_sheet_with_an_unknown_type()
    {
        var c = await Client.Register();
        string[] headers = { "文档标题", "文档分类", "文档内容" };
        var bad = await c.UploadJson("DocBIZ/ImportDocHND", "docs.xlsx",
            Client.Xlsx(headers, new[] { "甲", "工作", "一" }, new[] { "乙", "不存在的分类", "二" }));
        Assert.False(bad.GetProperty("Success").GetBoolean());
        // Row 2 is the second data row; the whole sheet is refused, so its valid first row is not
        // imported either.
        Assert.Equal("第2行未匹配到文档分类文本！", bad.GetProperty("ErrorString").GetString());
        Assert.Equal(0, (await c.Ok("DocBIZ/FetchDocList")).GetProperty("Total").GetInt32());

        var ok = await c.UploadJson("DocBIZ/ImportDocHND", "docs.xlsx",
            Client.Xlsx(headers, new[] { "导入一", "生活", "买菜清单" }, new[] { "导入二", "工作", "会议纪要" }));
        Assert.True(ok.GetProperty("Success").GetBoolean(), ok.ToString());
        var docs = Data(await c.Ok("DocBIZ/FetchDocList")).ToList();
        Assert.Equal(2, docs.Count);
        var one = docs.Single(d => d.GetProperty("TITLE").GetString() == "导入一");
        Assert.Equal("生活", one.GetProperty("DOCTYPETEXT").GetString());
        Assert.Equal("买菜清单", one.GetProperty("CONTENT2").GetString());
    }

    [Fact]
    public async Task Export_to_word_holds_the_users_documents()
    {
        var c = await Client.Register();
        await AddDoc(c, "导出标题", "<p>导出正文</p>", await DocType(c, "工作"));
        await AddDoc(c, "别的标题", "<p>别的正文</p>", await DocType(c, "工作"));
        // KEYWORD narrows the export to the document with the matching title.
        string xml = DocumentXml(await Download(await c.Post("DocBIZ/DocExportHND", ("KEYWORD", "导出")), ".docx"));
        Assert.Contains("导出标题", xml);
        Assert.Contains("导出正文", xml);
        Assert.DoesNotContain("别的正文", xml);
    }

    [Fact]
    public async Task Editor_content_exports_to_docx_and_pdf()
    {
        var c = await Client.Register();
        // Encoded here and once more by Post, matching how the other content fields are sent.
        string html = WebUtility.UrlEncode("<p>春眠不觉晓</p><p>处处闻啼鸟<br>夜来风雨声</p>");

        string xml = DocumentXml(await Download(await c.Post("DocBIZ/ExportDocxHND", ("content", html)), ".docx"));
        Assert.Contains("春眠不觉晓", xml);
        Assert.Contains("夜来风雨声", xml);

        byte[] pdf = await Download(await c.Post("DocBIZ/ExportPdfHND", ("content", html)), ".pdf");
        // Every PDF file begins with the bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // The CJK font is embedded with Identity-H encoding, so the text is read back with poppler's pdftotext
        // (scripts/setup.sh installs poppler-utils).
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        // "-" sends the text to standard output; if pdftotext is not on the PATH, Process.Start
        // throws.
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"-enc UTF-8 \"{file}\" -") { RedirectStandardOutput = true })!;
        string text = await p.StandardOutput.ReadToEndAsync();
        // Waiting for the exit before deleting the file keeps pdftotext from losing its input
        // while it is still reading it.
        await p.WaitForExitAsync();
        File.Delete(file);
        Assert.Contains("春眠不觉晓", text);
        Assert.Contains("处处闻啼鸟", text);
        Assert.Contains("夜来风雨声", text);
    }
}
