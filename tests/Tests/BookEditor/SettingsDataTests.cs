/*
 * Writes a list of font bearing records to a temporary file with XmlSerializer in UTF-8 without a
 * byte order mark, then reads it back. It pairs the glyph IDs with their bearing entries by index,
 * and checks that the font name and the bearing values come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using fit.BookDesigner;
using Xunit;

namespace Tests
{
    // A settings file the editor writes and reads back itself: FontBearing.xml, written by
    // SaveFontBearingInfo and read when a font's bearings are measured (ToolbarBD.PhotoList.cs).
    public class SettingsDataTests
    {
        [Fact]
        public void FontBearingFileKeepsGidsPairedWithTheirBearings()
        {
            // The N format gives 32 hex digits with no hyphens, so each run writes to a file name
            // of its own.
            string file = Path.Combine(Path.GetTempPath(), "bearing" + Guid.NewGuid().ToString("N") + ".xml");
            var saved = new List<FontBearingFileInfo> { new FontBearingFileInfo {
                FontName = "游明朝", GidList = new ushort[] { 36, 71 },
                ListBearing = new[] { new FontBearingInfo { Gid = 36, TopSideBearing = 0.25, BottomSideBearing = 0.5 },
                                      new FontBearingInfo { Gid = 71, TopSideBearing = 0.125, BottomSideBearing = 0 } } } };
            // One serializer instance both writes and reads, so both sides use the same element
            // layout for List<FontBearingFileInfo>.
            var serializer = new XmlSerializer(typeof(List<FontBearingFileInfo>));
            using (var sw = new StreamWriter(file, false, new UTF8Encoding(false)))
                serializer.Serialize(sw, saved);

            List<FontBearingFileInfo> read;
            using (var sr = new StreamReader(file, new UTF8Encoding(true)))
                read = (List<FontBearingFileInfo>)serializer.Deserialize(sr);

            // the reader pairs GidList[i] with ListBearing[i] into a per-font dictionary
            var dic = new Dictionary<ushort, FontBearingInfo>();
            // Dictionary.Add throws on a repeated gid, and a ListBearing shorter than GidList
            // throws an index error, so this loop also checks that the two arrays came back with
            // the same length and order.
            for (int i = 0; i < read[0].GidList.Length; i++) dic.Add(read[0].GidList[i], read[0].ListBearing[i]);
            Assert.Equal("游明朝", read[0].FontName);
            Assert.Equal(0.125, dic[71].TopSideBearing);
            Assert.Equal(0.5, dic[36].BottomSideBearing);
        }
    }
}
