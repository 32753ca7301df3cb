/*
 * Converts the PDF named by the first argument into the file named by the second, with the output
 * format chosen by that file's extension: RTF or DOCX, XLS, or HTM/HTML, through PdfFocus. An
 * optional third argument is a string of flag characters, read by position, that sets only the
 * Word conversion options. The exit code is whatever the conversion call returns, or ERROR for too
 * few arguments, a non-PDF input or an unsupported output extension.
 */
using System;
using System.IO;
using SautinSoft;

namespace PdfConv
{
    class Program
    {
        /// <summary>
        /// Equals 65535 and serves as the process exit code for every argument error.
        /// </summary>
        const int ERROR = 0xFFFF;

        static int Main(string[] args)
        {
            SautinSoft.PdfFocus.SetLicense("YOUR-PDFFOCUS-LICENSE-KEY");

            if (args.Length < 2)
            {
                Console.WriteLine("Неверное чмсло параметров");
                return ERROR;
            }

            string pdfFile = args[0];
            string file = args[1];
            // An empty mode makes every positional flag below fall back to its default.
            string mode = (args.Length > 2)? args[2]: "";

            // Lower-casing lets "Report.PDF" match ".pdf".
            string pdfExt = Path.GetExtension(pdfFile).ToLower();
            string ext = Path.GetExtension(file).ToLower();

            int result = ERROR;

            if (pdfExt == ".pdf")
            {
                PdfFocus c = new PdfFocus();

                // Open a PDF document.
                c.OpenPdf(pdfFile);

                switch (ext)
                {
                    case ".rtf":
                    case ".docx":
                        c.WordOptions.Format = (ext == ".rtf")
                            ? PdfFocus.CWordOptions.eWordDocument.Rtf
                            : PdfFocus.CWordOptions.eWordDocument.Docx;
                        // The first mode character picks the render mode, with 'f' when absent;
                        // any other character leaves the library's render mode unchanged.
                        switch(mode.Length > 0 ? mode[0]: 'f') // RenderMode
                        {
                            case 'c':
                                c.WordOptions.RenderMode = PdfFocus.CWordOptions.eRenderMode.NonJustifiedText; // Docx With Separated Characters
                                break;
                            case 'e':
                                c.WordOptions.RenderMode = PdfFocus.CWordOptions.eRenderMode.EditableFormattedText; // Docx Editable Formatted Text
                                break;
                            case 'f':
                                c.WordOptions.RenderMode = PdfFocus.CWordOptions.eRenderMode.ExactRepresentation; // Docx With Exact Representation
                                break;
                        }
                        // Positions 1 to 4 are true only for 't'. For mode "ctf": DetectTables is
                        // true, KeepCharScaleAndSpacing is false, and the missing positions 3 and
                        // 4 default to 't', so both are true.
                        c.WordOptions.DetectTables = ((mode.Length > 1 ? mode[1] : 't') == 't'); // DetectTables
                        c.WordOptions.KeepCharScaleAndSpacing = ((mode.Length > 2 ? mode[2]: 'f') == 't'); // KeepCharScaleAndSpacing
                        c.WordOptions.ShowInvisibleText = ((mode.Length > 3 ? mode[3] : 't') == 't'); // ShowInvisibleText
                        c.PreserveImages = ((mode.Length > 4 ? mode[4] : 't') == 't'); // PreserveImages
                        // The sixth character sets embedded fonts, defaulting to 'd' (On); any
                        // unlisted character leaves the setting untouched.
                        switch (mode.Length > 5 ? mode[5] : 'd')
                        {
                            case 'e':
                                c.PreserveEmbeddedFonts = PdfFocus.ePropertyState.Off; // PreserveEmbeddedFonts = false
                                break;
                            case 'd':
                                c.PreserveEmbeddedFonts = PdfFocus.ePropertyState.On; // PreserveEmbeddedFonts = true
                                break;
                            case 'a':
                                c.PreserveEmbeddedFonts = PdfFocus.ePropertyState.Auto; // PreserveEmbeddedFonts = Auto
                                break;
                        }

                        result = c.ToWord(file);
                        break;

                    // Excel and HTML output ignore the mode string.
                    case ".xls":
                        result = c.ToExcel(file);
                        break;

                    case ".htm":
                    case ".html":
                        result = c.ToHtml(file);
                        break;
                    // This is reached after the PDF has already been opened.
                    default:
                        Console.WriteLine("Расширение " + ext + " не поддерживается.");
                        return ERROR;
                }
            }
            else
            {
                Console.WriteLine("PDF файл не передан для конвертации.");
                return ERROR;
            }

            return result;
        }
    }
}
