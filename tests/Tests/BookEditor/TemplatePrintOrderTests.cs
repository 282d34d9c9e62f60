using System;
using System.IO;
using fit.PDFLib;
using Xunit;

namespace Tests
{
    // Templates, print and order run in ToolbarBD, FileManager and their windows, which hold WPF types
    // and do not load under Mono (the template files' reading is in DataFilesTests). What runs here is
    // the cancel of a print as PrintToPDF (ToolbarBD.PrintToPdf) wires it: PrintDialog's ToBeStop answers
    // fitPDFLib's ToBeOutputIsStopEvent, output() then stops without an error code and leaves a
    // partly written file, which PrintToPDF deletes and reports as not done through ToBeStop.
    public class TemplatePrintOrderTests
    {
        [Fact]
        public void CancelledPrintStopsBeforeThePageWithoutAnErrorAndLeavesOnlyTheHeader()
        {
            string file = Path.Combine(Path.GetTempPath(), "cancel" + Guid.NewGuid().ToString("N") + ".pdf");
            PDFLibrary pdf = new PDFLibrary();
            Assert.Equal(0, pdf.init(file));
            pdf.createPage().append(new PDFLine(0, 50, 100, 50, 0, 2, 0, 0, "0,0,0,100"));
            int asked = 0;
            // the cancel button is pressed after the output has begun
            pdf.ToBeOutputIsStopEvent += () => ++asked >= 2;
            int ret = pdf.output();
            pdf.close();
            string written = File.ReadAllText(file);
            File.Delete(file);

            Assert.Equal(0, ret);
            Assert.Equal(2, asked);                     // before the header, then before the first page
            Assert.StartsWith("%PDF-1.5\r\n", written);
            Assert.DoesNotContain("%%EOF", written);
            Assert.DoesNotContain(" obj", written);
        }
    }
}
