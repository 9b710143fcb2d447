/*
 * Exercises the attachment handlers under DocBIZ: upload with an optional thumbnail, download by
 * ID and by the stored url, chunked upload merged by UploadOKHND, and listing, year listing and
 * deletion. Test images are real PNG files built in memory by Png, with its own CRC-32 and
 * big-endian helpers, so PngWidth and PngHeight can read a thumbnail's size back from its IHDR
 * header. Attach uploads with issmall=1, affixguid and affixbizid, which creates an attachment
 * row; the piece uploads send none of these. A second registered user checks that attachments are
 * scoped to their owner.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Backend.Tests;

public class AffixTests
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    static string Guid32() => Guid.NewGuid().ToString("N");

    /// <summary>An RGB PNG of the given size (a gradient), encoded by hand.</summary>
    static byte[] Png(int width, int height)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < height; y++)
        {
            // Each scanline starts with filter byte 0 (none), then one RGB triple per pixel: red
            // x, green y, blue 128. The casts to byte make the red ramp repeat every 256 pixels on
            // wider images.
            raw.WriteByte(0);
            for (int x = 0; x < width; x++) { raw.WriteByte((byte)x); raw.WriteByte((byte)y); raw.WriteByte(128); }
        }
        var z = new MemoryStream();
        // ZLibStream writes the zlib header and Adler-32 checksum that IDAT data needs. leaveOpen
        // keeps z usable after disposing zs, and that disposal flushes the compressed bytes.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // A PNG chunk is its data length (big-endian, excluding the 4 type bytes), then the type
        // and data, then the CRC-32 of the type plus data.
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BE(data.Length)); png.Write(body); png.Write(BE((int)Crc32(body)));
        }
        // IHDR holds width, height, bit depth 8, colour type 2 (RGB truecolour), and compression,
        // filter and interlace methods of 0, matching the 3-byte pixels written above.
        Chunk("IHDR", BE(width).Concat(BE(height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>
    /// The standard reflected CRC-32 that PNG uses: polynomial 0xEDB88320, start value all ones and
    /// a final complement.
    /// </summary>
    static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>
    /// The 8 signature bytes plus the IHDR chunk's length and type put its width at bytes 16–19 and
    /// its height at bytes 20–23, big-endian, because PNG requires IHDR to be the first chunk.
    /// </summary>
    static int PngWidth(byte[] png) => png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];

    static int PngHeight(byte[] png) => png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];

    /// <summary>
    /// A refused download still has to answer 200, because the refusal text comes back as the body;
    /// the test with a second user reads that body as UTF-8.
    /// </summary>
    static async Task<byte[]> Down(Client c, int id)
    {
        var response = await c.Post("DocBIZ/AffixDownHND", ("ID", id.ToString()));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>A stored file's bytes, fetched by its url as a browser would.</summary>
    static async Task<byte[]> Get(Client c, string url) =>
        await (await c.Send(new HttpRequestMessage(HttpMethod.Get, url.TrimStart('/')))).Content.ReadAsByteArrayAsync();

    /// <summary>
    /// affixbizid defaults to 5, which the listing test shows as the document business
    /// (文档|docview).
    /// </summary>
    static async Task<JsonElement> Attach(Client c, string name, byte[] bytes, string guid, string bizid = "5") =>
        await c.UploadJson("DocBIZ/UploadHND", name, bytes, ("issmall", "1"), ("affixguid", guid), ("affixbizid", bizid));

    [Fact]
    public async Task Upload_stores_the_file_and_the_owner_downloads_the_same_bytes()
    {
        var c = await Client.Register();
        byte[] bytes = Encoding.UTF8.GetBytes("附件内容 " + Guid32());
        string guid = Guid32();
        var f = await Attach(c, "notes.txt", bytes, guid);
        int id = f.GetProperty("id").GetInt32();
        // f.ToString() is the failure message, so a failed upload shows the server's JSON.
        Assert.True(id > 0, f.ToString());
        Assert.Equal("notes.txt", f.GetProperty("origname").GetString());
        // A .txt file is no image, so url points at the stored file itself under /Affix/file/.
        Assert.Equal(0, f.GetProperty("isimg").GetInt32());
        string url = f.GetProperty("url").GetString()!;
        Assert.Equal("/Affix/file/" + f.GetProperty("currname").GetString(), url);

        Assert.Equal(bytes, await Down(c, id));
        Assert.Equal(bytes, await Get(c, url));

        var other = await Client.Register();
        // A user who doesn't own the attachment gets status 200 with the refusal text 无权下载！
        // instead of the bytes.
        Assert.Equal("无权下载！", Encoding.UTF8.GetString(await Down(other, id)));

        // a stored page source comes back as it is, not run
        byte[] page = Encoding.UTF8.GetBytes("<%@ Page Language=\"C#\" %>\n<p>页面源码</p>");
        // The same guid is reused; the .aspx source must come back byte for byte from its url.
        url = (await Attach(c, "page.aspx", page, guid)).GetProperty("url").GetString()!;
        Assert.Equal(page, await Get(c, url));
    }

    [Fact]
    public async Task A_wide_png_gets_a_350_pixel_thumbnail()
    {
        var c = await Client.Register();
        string name = "wide" + Guid32();
        // A width of 400 is over 350, so a thumbnail is made at 350 wide; the height is 20 × 350 /
        // 400 = 17.5, which the test expects as 18.
        byte[] png = Png(400, 20);
        var f = await Attach(c, name + ".png", png, Guid32());
        Assert.Equal(1, f.GetProperty("isimg").GetInt32());
        Assert.Equal(350, f.GetProperty("width").GetInt32());
        // For an image, url points at the thumbnail, named after currname without its extension
        // plus "_th.png".
        string thuname = Path.GetFileNameWithoutExtension(f.GetProperty("currname").GetString()) + "_th.png";
        Assert.Equal(thuname, f.GetProperty("thuname").GetString());
        Assert.Equal("/Affix/file/" + thuname, f.GetProperty("url").GetString());
        Task<byte[]> Thumb(JsonElement file) => Get(c, file.GetProperty("url").GetString()!);

        byte[] thumb = await Thumb(f);
        Assert.Equal(350, PngWidth(thumb));
        Assert.Equal(18, PngHeight(thumb));
        // Download by ID still returns the full 400×20 upload, not the thumbnail.
        Assert.Equal(png, await Down(c, f.GetProperty("id").GetInt32()));

        // another image of the same name, sent whole or in one piece, gets its own thumbnail
        var again = await Attach(c, name + ".png", Png(700, 20), Guid32());
        // The single piece goes up without issmall under a "0_" index prefix, and UploadOKHND then
        // merges it under the same .png name.
        string piece = (await c.UploadJson("DocBIZ/UploadHND", "0_" + name + ".part", Png(1400, 20))).GetProperty("url").GetString()!;
        var merged = await c.Call("DocBIZ/UploadOKHND", ("fnames", piece.TrimStart('/')), ("fullname", name + ".png"), ("affixguid", Guid32()), ("affixbizid", "5"));
        // The expected heights are 20 × 350 / 700 = 10 and 20 × 350 / 1400 = 5. The first image
        // keeps 18, so a later upload with the same name doesn't overwrite an earlier thumbnail.
        Assert.Equal(10, PngHeight(await Thumb(again)));
        Assert.Equal(5, PngHeight(await Thumb(merged)));
        Assert.Equal(18, PngHeight(await Thumb(f)));

        // At 300 wide, no larger than 350, the width is kept and url points at the file itself, so
        // no thumbnail is used.
        var small = await Attach(c, "small" + Guid32() + ".png", Png(300, 10), Guid32());
        Assert.Equal(300, small.GetProperty("width").GetInt32());
        Assert.Equal("/Affix/file/" + small.GetProperty("currname").GetString(), small.GetProperty("url").GetString());
    }

    [Fact]
    public async Task Chunks_are_merged_in_index_order()
    {
        var c = await Client.Register();
        byte[] first = Encoding.ASCII.GetBytes("first-part|"), second = Encoding.ASCII.GetBytes("second-part");
        string tag = Guid32();
        // Pieces go up without issmall (no attachment row); the server names them "<index>_<tag>_<time>.part".
        string p0 = (await c.UploadJson("DocBIZ/UploadHND", "0_" + tag + ".part", first)).GetProperty("url").GetString()!;
        string p1 = (await c.UploadJson("DocBIZ/UploadHND", "1_" + tag + ".part", second)).GetProperty("url").GetString()!;

        // The pieces are listed in reverse order, p1 before p0; the merged bytes must still read
        // first then second, so the order comes from the index prefix, not from the list.
        var f = await c.Call("DocBIZ/UploadOKHND", ("fnames", p1.TrimStart('/') + "|" + p0.TrimStart('/')),
            ("fullname", "merged" + tag + ".txt"), ("affixguid", Guid32()), ("affixbizid", "5"));
        Assert.Equal("merged" + tag + ".txt", f.GetProperty("origname").GetString());
        Assert.Equal(first.Concat(second).ToArray(), await Down(c, f.GetProperty("id").GetInt32()));
        // After the merge, a stored piece can no longer be fetched by its url.
        Assert.Equal(HttpStatusCode.NotFound, (await c.Send(new HttpRequestMessage(HttpMethod.Get, p0.TrimStart('/')))).StatusCode);
    }

    [Fact]
    public async Task List_years_and_delete()
    {
        var c = await Client.Register();
        string guid = Guid32();
        // The PDF's guid is passed below as AFFIXGUID to AddDocHND, which links it to that
        // document; the image uses business 1 and an unrelated guid.
        var f = await Attach(c, "contract" + guid + ".pdf", Encoding.ASCII.GetBytes("%PDF-1.4"), guid);
        await Attach(c, "photo.png", Png(10, 10), Guid32(), "1");
        int docId = Data(await c.Ok("DocBIZ/AddDocHND", ("WDBT", "带附件"), ("AUTHTYPE", "1"), ("AFFIXGUID", guid))).First().GetInt32();

        var r = await c.Ok("DocBIZ/FetchAffixList");
        // Total counts both of this user's attachments, the PDF and the image.
        Assert.Equal(2, r.GetProperty("Total").GetInt32());
        var pdf = Data(await c.Ok("DocBIZ/FetchAffixList", ("KEYWORD", "contract"))).Single();
        Assert.Equal(f.GetProperty("id").GetInt32(), pdf.GetProperty("ID").GetInt32());
        Assert.Equal("文档|docview", pdf.GetProperty("BIZNAME").GetString());
        // RecordID is the document that took the attachment through the shared guid.
        Assert.Equal(docId, pdf.GetProperty("RecordID").GetInt32());
        Assert.Equal(4, pdf.GetProperty("AFFIXTYPE").GetInt32()); // FJLX pdf
        var img = Data(await c.Ok("DocBIZ/FetchAffixList", ("FJLX", "3"))).Single(); // FJLX 图像
        Assert.Equal("日记|diaryview", img.GetProperty("BIZNAME").GetString());

        // Both uploads were just made, so the only year listed is the current one.
        Assert.Equal(new[] { DateTime.Now.Year }, Data(await c.Ok("DocBIZ/FetchAffixYear")).Select(y => y.GetProperty("value").GetInt32()));

        var other = await Client.Register();
        // For another user the attachment counts as not found (未找到！), and that user's list is
        // empty.
        Assert.Equal("未找到！", (await other.Call("DocBIZ/DelAffixHND", ("ID", pdf.GetProperty("ID").GetInt32().ToString()))).GetProperty("ErrorString").GetString());
        Assert.Equal(0, (await other.Ok("DocBIZ/FetchAffixList")).GetProperty("Total").GetInt32());
        await c.Ok("DocBIZ/DelAffixHND", ("ID", pdf.GetProperty("ID").GetInt32().ToString()));
        // After deletion, only the image is left in the owner's list.
        Assert.Equal(img.GetProperty("ID").GetInt32(), Data(await c.Ok("DocBIZ/FetchAffixList")).Single().GetProperty("ID").GetInt32());
    }
}
