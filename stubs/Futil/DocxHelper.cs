// Stand-in for the maker's Futil library (not published): HTML to a Word download through DocumentFormat.OpenXml.
using System;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Futil
{
    public static class DocxHelper
    {
        /// <summary>Sends a .docx holding the HTML's text, one paragraph per block, as an attachment of the current response.</summary>
        public static void HtmlToWord(string html)
        {
            byte[] data = ToDocx(html);
            HttpHelper.WriteAttachment("导出_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".docx",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document", data);
        }

        internal static byte[] ToDocx(string html)
        {
            using (var ms = new MemoryStream())
            {
                using (WordprocessingDocument doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
                {
                    MainDocumentPart main = doc.AddMainDocumentPart();
                    var body = new Body();
                    foreach (string line in BaseHelper.HtmlToLines(html))
                    {
                        var fonts = new RunFonts { EastAsia = "宋体" };
                        body.AppendChild(new Paragraph(new Run(new RunProperties(fonts), new Text(line) { Space = SpaceProcessingModeValues.Preserve })));
                    }
                    if (!body.HasChildren) body.AppendChild(new Paragraph());
                    main.Document = new Document(body);
                    main.Document.Save();
                }
                return ms.ToArray();
            }
        }
    }
}
