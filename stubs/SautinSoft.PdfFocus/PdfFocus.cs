// Stand-in for SautinSoft's PDF Focus .NET (SautinSoft.PdfFocus), which NuGet here doesn't serve.
// It holds only the members that PdfConv calls and converts the text alone: PdfPig reads the PDF's text line by line,
// NPOI writes the .docx and .xls, and the .rtf and .html are written as text. The layout options (render mode, tables,
// char scale, invisible text, images, embedded fonts) are kept as set, but a text-only stand-in does not apply them.
// It accepts no licence key, so it always runs as an unlicensed trial: every file it writes begins with a line saying so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XWPF.UserModel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace SautinSoft
{
    public class PdfFocus
    {
        const string TrialLine = "Unlicensed trial conversion by the PDF Focus stand-in.";
        const int ERROR_NO_PDF = 1;

        public enum ePropertyState { Off, On, Auto }

        public class CWordOptions
        {
            public enum eWordDocument { Rtf, Docx }
            public enum eRenderMode { NonJustifiedText, EditableFormattedText, ExactRepresentation }

            public eWordDocument Format { get; set; } = eWordDocument.Rtf;
            public eRenderMode RenderMode { get; set; } = eRenderMode.ExactRepresentation;
            public bool DetectTables { get; set; }
            public bool KeepCharScaleAndSpacing { get; set; }
            public bool ShowInvisibleText { get; set; }
        }

        public CWordOptions WordOptions { get; } = new CWordOptions();
        public bool PreserveImages { get; set; }
        public ePropertyState PreserveEmbeddedFonts { get; set; }

        // The lines of each page, the trial line first; null while no PDF is open
        List<string[]> pages;

        // No key is accepted: every conversion stays an unlicensed trial
        public static void SetLicense(string key)
        {
        }

        public void OpenPdf(string fileName)
        {
            try
            {
                using PdfDocument pdf = PdfDocument.Open(fileName);
                pages = pdf.GetPages()
                    .Select((page, i) => ((i == 0 ? TrialLine + "\n" : "") + ContentOrderTextExtractor.GetText(page)).ReplaceLineEndings("\n").Split('\n'))
                    .ToList();
            }
            catch (Exception)
            {
                pages = null;
            }
        }

        public int ToWord(string fileName)
        {
            return Write(fileName, WordOptions.Format == CWordOptions.eWordDocument.Rtf ? WriteRtf : WriteDocx);
        }

        public int ToExcel(string fileName)
        {
            return Write(fileName, WriteXls);
        }

        public int ToHtml(string fileName)
        {
            return Write(fileName, WriteHtml);
        }

        int Write(string fileName, Action<string> write)
        {
            if (pages == null)
                return ERROR_NO_PDF;
            write(fileName);
            return 0;
        }

        void WriteRtf(string fileName)
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}").AppendLine();
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                    rtf.AppendLine(@"\page");
                foreach (string line in pages[i])
                {
                    foreach (char c in line)
                    {
                        if (c == '\\' || c == '{' || c == '}')
                            rtf.Append('\\').Append(c);
                        else if (c > 127)
                            rtf.Append(@"\u").Append((short)c).Append('?');
                        else
                            rtf.Append(c);
                    }
                    rtf.AppendLine(@"\par");
                }
            }
            File.WriteAllText(fileName, rtf.Append('}').ToString(), Encoding.ASCII);
        }

        void WriteDocx(string fileName)
        {
            var doc = new XWPFDocument();
            foreach (string[] page in pages)
            {
                for (int i = 0; i < page.Length; i++)
                {
                    XWPFParagraph paragraph = doc.CreateParagraph();
                    paragraph.IsPageBreak = i == 0 && page != pages[0];
                    paragraph.CreateRun().SetText(page[i]);
                }
            }
            using FileStream stream = File.Create(fileName);
            doc.Write(stream);
        }

        void WriteXls(string fileName)
        {
            var book = new HSSFWorkbook();
            for (int i = 0; i < pages.Count; i++)
            {
                ISheet sheet = book.CreateSheet("Page " + (i + 1));
                for (int row = 0; row < pages[i].Length; row++)
                    sheet.CreateRow(row).CreateCell(0).SetCellValue(pages[i][row]);
            }
            using FileStream stream = File.Create(fileName);
            book.Write(stream);
        }

        void WriteHtml(string fileName)
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head><body>\n");
            foreach (string line in pages.SelectMany(page => page))
                html.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>\n");
            File.WriteAllText(fileName, html.Append("</body></html>\n").ToString());
        }
    }
}
