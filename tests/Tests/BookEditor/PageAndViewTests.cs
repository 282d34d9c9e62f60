using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using fit.BookDesigner;
using Xunit;

namespace Tests
{
    // Pages, spread view, zoom and the page thumbnails live in ToolbarBD and BookPage, which hold WPF
    // types and do not load under Mono. What runs here is the guides' and margins' way into and out
    // of a template file: FileManager writes TemplateData with XmlSerializer and ReadTemplateFile
    // reads it back to rebuild the guide lines (GuideList, GuideUsrList) and the margin frame.
    public class PageAndViewTests
    {
        [Fact]
        public void TemplateFileKeepsItsGuidesAndMargins()
        {
            var saved = new TemplateData();
            saved.Paper.MarginTop = 12.5; saved.Paper.MarginOuter = 10; saved.Paper.MarginCenter = 15; saved.Paper.MarginBottom = 20;
            saved.MarginIsVert = true; saved.MarginParaCount = 2; saved.MarginSpacing = 5; saved.MarginSetRange = 1;
            saved.MarginExist1 = true;
            saved.GuideList.Add(new BasicLine { X1 = 0, Y1 = 100, X2 = 500, Y2 = 100 });     // horizontal: Y1 == Y2
            saved.GuideUsrList.Add(new BasicLine { X1 = 50, Y1 = 0, X2 = 50, Y2 = 700 });    // a custom template's vertical guide

            string file = Path.Combine(Path.GetTempPath(), "guides" + Guid.NewGuid().ToString("N") + ".xml");
            var serializer = new XmlSerializer(typeof(TemplateData));
            using (var sw = new StreamWriter(file, false, new UTF8Encoding(false)))
                serializer.Serialize(sw, saved);
            TemplateData read;
            using (var sr = new StreamReader(file, new UTF8Encoding(false)))
                read = (TemplateData)serializer.Deserialize(sr);
            File.Delete(file);

            Assert.Equal(100, read.GuideList[0].Y1);
            Assert.Equal(read.GuideList[0].Y1, read.GuideList[0].Y2);
            Assert.Equal(50, read.GuideUsrList[0].X1);
            Assert.NotEqual(read.GuideUsrList[0].Y1, read.GuideUsrList[0].Y2);
            Assert.Equal(new[] { 12.5, 10, 15, 20 }, new[] { read.Paper.MarginTop, read.Paper.MarginOuter, read.Paper.MarginCenter, read.Paper.MarginBottom });
            Assert.True(read.MarginIsVert && read.MarginExist1);
            Assert.Equal(2, read.MarginParaCount);
            Assert.Equal(1, read.MarginSetRange);
        }

        [Fact]
        public void TemplateWithNoItemsEndsAtItsOwnElement()
        {
            // an item-less template writes <ItemList />; reading it must not take the enclosing end tag
            var serializer = new XmlSerializer(typeof(List<TemplateData>));
            var sw = new StringWriter();
            serializer.Serialize(sw, new List<TemplateData> { new TemplateData { FileName = null }, new TemplateData { FileName = "second" } });
            var read = (List<TemplateData>)serializer.Deserialize(new StringReader(sw.ToString()));
            Assert.Equal("second", read[1].FileName);
        }
    }
}
