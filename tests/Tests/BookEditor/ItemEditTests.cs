using System;
using System.IO;
using System.Text;
using fit.PDFLib;
using Xunit;

namespace Tests
{
    // Shapes, undo and redo, copy, cut, paste, delete, group, order and lock all work on the canvas
    // items (MShape, ImageRect, TextArea) and the UndoManager, which hold WPF types and do not load
    // under Mono. What runs here is the shape's arrow as it is printed: the editor hands a line's
    // StartArrow/EndArrow to fitPDFLib's PDFLine, which draws the head and shortens the line.
    public class ItemEditTests
    {
        [Fact]
        public void LineArrowIsDrawnAtItsEndAndShortensTheLineUnlessLongerThanTheLine()
        {
            PDFLibrary pdf = new PDFLibrary();
            Assert.Equal(0, pdf.init(Path.Combine(Path.GetTempPath(), "arrow" + Guid.NewGuid().ToString("N") + ".pdf")));
            PDFPage page = pdf.createPage();
            // arrow 1: a filled head 2.7 line widths deep (5.4 for width 2)
            PDFLine line = new PDFLine(0, 50, 100, 50, 0, 2, 1, 0, "0,0,0,100");
            PDFLine shortLine = new PDFLine(0, 80, 5, 80, 0, 2, 1, 0, "0,0,0,100");
            PDFLine upLine = new PDFLine(2.7, 0, 2.7, 100, 0, 1, 1, 0, "0,0,0,100");
            page.append(line);
            page.append(shortLine);
            page.append(upLine);
            string s = Output(line), sShort = Output(shortLine), sUp = Output(upLine);
            pdf.close();

            Assert.Contains("[] 0 d 0.00 50.00 m ", s);             // the head's tip is the line's start
            Assert.Contains(" l f\r\n", s);                          // filled
            Assert.Contains("5.40 50.00 m 100.00 50.00 l S", s);     // the line starts at the head's base
            Assert.DoesNotContain(" l f\r\n", sShort);               // 5.4 > 5: no head
            Assert.Contains("0.00 80.00 m 5.00 80.00 l S", sShort);
            Assert.DoesNotContain("E-", sUp);                        // plain numbers, even where a cosine leaves 1E-16
        }

        static string Output(PDFLine line)
        {
            MemoryStream ms = new MemoryStream();
            line.output(ms);
            return Encoding.ASCII.GetString(ms.ToArray());
        }
    }
}
