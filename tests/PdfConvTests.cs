/*
 * Converts a generated two-page PDF with PdfConv.dll into each supported format and checks that
 * the text comes out in order after the trial line. The constructor writes in.pdf to a fresh
 * directory, and each test runs the program there and reads the result back with NPOI or as plain
 * text.
 */
using System;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XWPF.UserModel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Tests
{
    public class PdfConvTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public PdfConvTests()
        {
            var builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string text in new[] { "First page text", "Second page text" })
                builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
            File.WriteAllBytes(Path.Combine(dir, "in.pdf"), builder.Build());
        }

        public void Dispose() => Directory.Delete(dir, true);

        int Run(params string[] args) => Program.Run(dir, "PdfConv.dll", args).Code;

        [Theory]
        [InlineData("out.docx", "etfttd")]
        [InlineData("out.rtf", "")]
        [InlineData("out.xls", "")]
        [InlineData("out.html", "")]
        public void PdfIsConvertedAfterTheTrialLine(string file, string mode)
        {
            Assert.Equal(0, Run("in.pdf", file, mode));
            string path = Path.Combine(dir, file);
            string text = Path.GetExtension(file) switch
            {
                ".docx" => string.Join("\n", new XWPFDocument(File.OpenRead(path)).Paragraphs.Select(p => p.Text)),
                ".xls" => XlsText(new HSSFWorkbook(File.OpenRead(path))),
                _ => File.ReadAllText(path),
            };
            // InRange from 0 also fails when the trial line is missing, since IndexOf then returns
            // -1.
            int trial = text.IndexOf("Unlicensed trial conversion");
            Assert.InRange(trial, 0, text.IndexOf("First page text"));
            Assert.InRange(text.IndexOf("First page text"), trial, text.IndexOf("Second page text"));
        }

        /// <summary>
        /// Each sheet holds one page, so joining cell A of every row across sheets in order
        /// rebuilds the text.
        /// </summary>
        static string XlsText(HSSFWorkbook book) => string.Join("\n", Enumerable.Range(0, book.NumberOfSheets)
            .SelectMany(i => book.GetSheetAt(i).Cast<IRow>()).Select(row => row.GetCell(0).StringCellValue));

        [Fact]
        public void BadArgumentsGiveErrorAndNoFile()
        {
            File.Copy(Path.Combine(dir, "in.pdf"), Path.Combine(dir, "in.txt"));
            // 0xFF is expected for a missing output name, a non-.pdf input and an unsupported
            // output extension.
            Assert.Equal(0xFF, Run("in.pdf"));
            Assert.Equal(0xFF, Run("in.txt", "out.docx"));
            Assert.Equal(0xFF, Run("in.pdf", "out.txt"));
            Assert.NotEqual(0, Run("missing.pdf", "out.docx"));
            // The sorted listing proves that no failed run left an output file behind.
            Assert.Equal(new[] { "in.pdf", "in.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        }
    }
}
