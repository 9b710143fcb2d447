/*
 * Gives each test a browser-like caller: one HttpClient bound to its own cookie jar, so whatever
 * session a login or registration sets stays with that Client for every later call. Post
 * form-encodes the fields and picks the URL form. Call adds a check for HTTP 200 and parses the
 * JSON. Ok also requires Success, and Err requires failure and returns the message. Upload sends
 * multipart data for the import handlers, and Xlsx builds a minimal spreadsheet in memory to feed
 * them.
 */
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>A browser-like caller of the running back end: one cookie jar, form posts, JSON answers.</summary>
public class Client
{
    /// <summary>
    /// BACKEND_URL overrides the address; relative paths such as "api/login" are resolved against
    /// it, so the base must end in a slash.
    /// </summary>
    public static readonly Uri Base = new(Environment.GetEnvironmentVariable("BACKEND_URL") ?? "http://127.0.0.1:8080/");
    /// <summary>
    /// The counter is shared by every Client in the process and is raised with Interlocked, so
    /// tests running in parallel still get distinct login names.
    /// </summary>
    static int _count;

    public readonly CookieContainer Cookies = new();
    /// <summary>
    /// Only Password has an initializer; LoginName stays null until Register sets it.
    /// </summary>
    public string LoginName, Password = "pass_1";
    readonly HttpClient _http;

    public Client()
    {
        // Turning redirects off lets tests read a 302 and its Location header; because the handler
        // shares Cookies, any cookie the server sets lands in the public jar.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = Base };
    }

    /// <summary>A new user, registered and logged in through PortalBIZ.RegisterHND.</summary>
    public static async Task<Client> Register()
    {
        var c = new Client();
        // Joins the process ID mod 1000, the counter and a random number below 1000; for example,
        // process 14321 on its third call with 57 gives "t321_3_57".
        c.LoginName = "t" + Environment.ProcessId % 1000 + "_" + Interlocked.Increment(ref _count) + "_" + Random.Shared.Next(1000);
        var r = await c.Call("PortalBIZ/RegisterHND", ("YHM", c.LoginName), ("NC", "测试"), ("PWD", c.Password), ("PWD2", c.Password),
            ("EMAIL", c.LoginName.Replace("_", "") + "@t.cn"));
        // The whole answer is the failure message, so a refused registration shows the server's
        // reason.
        Assert.True(r.GetProperty("Success").GetBoolean(), r.ToString());
        return c;
    }

    /// <summary>
    /// Paths that contain a dot or start with api or sso go as written; any other path gets ".hnd",
    /// so "DiaryBIZ/AddDiaryHND" becomes "DiaryBIZ/AddDiaryHND.hnd". Values are form-encoded here
    /// once more, so content that callers have already escaped goes out encoded twice.
    /// </summary>
    public Task<HttpResponseMessage> Post(string path, params (string, string)[] fields) =>
        _http.PostAsync(path.Contains('.') || path.StartsWith("api") || path.StartsWith("sso") ? path : path + ".hnd",
            new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

    public Task<HttpResponseMessage> Send(HttpRequestMessage request) => _http.SendAsync(request);

    /// <summary>Posts the fields and parses the JSON answer.</summary>
    public async Task<JsonElement> Call(string path, params (string, string)[] fields)
    {
        var response = await Post(path, fields);
        string body = await response.Content.ReadAsStringAsync();
        // A status other than 200 fails with the path, status and body. A 200 with an empty body
        // would throw in Parse, so tests that expect an empty body call Post instead.
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>Posts, expects Success, and returns the answer.</summary>
    public async Task<JsonElement> Ok(string path, params (string, string)[] fields)
    {
        var r = await Call(path, fields);
        // GetProperty throws if Success is missing, so every answer checked here must carry that
        // field.
        Assert.True(r.GetProperty("Success").GetBoolean(), $"{path}: {r}");
        return r;
    }

    /// <summary>The Data array of an answer.</summary>
    public static IEnumerable<JsonElement> Data(JsonElement r) => r.GetProperty("Data").EnumerateArray();

    /// <summary>The ErrorString of an answer that must have failed.</summary>
    public static string Err(JsonElement r)
    {
        Assert.False(r.GetProperty("Success").GetBoolean(), r.ToString());
        return r.GetProperty("ErrorString").GetString();
    }

    /// <summary>This user's ID, as it shows on the account book copied to each user at registration.</summary>
    public async Task<int> UserId() =>
        (await Ok("DicBIZ/FetchDicList", ("DICTYPE", "account_book"))).GetProperty("Data")[0].GetProperty("USERID").GetInt32();

    /// <summary>Posts a file as multipart form data (Request.Files[0]) with the fields.</summary>
    public async Task<HttpResponseMessage> Upload(string path, string fileName, byte[] bytes, params (string, string)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var f in fields) form.Add(new StringContent(f.Item2), f.Item1);
        // Fields go first, then the file part, named "file". Unlike Post, the path always gets
        // ".hnd".
        form.Add(new ByteArrayContent(bytes), "file", fileName);
        return await _http.PostAsync(path + ".hnd", form);
    }

    /// <summary>Uploads a file and parses the JSON answer.</summary>
    public async Task<JsonElement> UploadJson(string path, string fileName, byte[] bytes, params (string, string)[] fields)
    {
        var response = await Upload(path, fileName, bytes, fields);
        // The status is not checked, so a failed upload shows up either as Success false or as a
        // parse error.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>A minimal .xlsx: one sheet, the first row the headers, every cell an inline string.</summary>
    public static byte[] Xlsx(string[] headers, params string[][] rows)
    {
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        // Prepend puts the headers in as the first sheet row, ahead of the data rows.
        foreach (var row in rows.Prepend(headers))
        {
            sheet.Append("<row>");
            // Inline-string cells carry their text inside the sheet, so no shared-strings part is
            // needed; SecurityElement.Escape turns XML special characters into entities.
            foreach (var cell in row) sheet.Append("<c t=\"inlineStr\"><is><t>").Append(SecurityElement.Escape(cell)).Append("</t></is></c>");
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");
        // Five package parts: the content types, the package relationship to the workbook, the
        // workbook naming one sheet as rId1, the workbook relationship from rId1 to sheet1.xml,
        // and the sheet itself.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = sheet.ToString(),
        };
        var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives disposing the archive. The zip's central
        // directory is written only when the archive is disposed, so ToArray has to come after
        // this using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var p in parts)
                using (var w = new StreamWriter(zip.CreateEntry(p.Key).Open())) w.Write(p.Value);
        return ms.ToArray();
    }
}
