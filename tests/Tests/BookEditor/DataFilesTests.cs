using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using fit.BookDesigner;
using Xunit;

namespace Tests
{
    // The editor's data folder: each shipped file reads back through the class the program reads it
    // with (XmlSerializer, as in ToolbarBD and FileManager), holding what its readers index or parse.
    public class DataFilesTests
    {
        static readonly string Data = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "002_fitBookDesigner", "AppData"));

        static T Read<T>(string name)
        {
            using (var sr = new StreamReader(Path.Combine(Data, name), new UTF8Encoding(false)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }

        [Fact]
        public void ActSettingsHoldWhatTheStartParses()
        {
            var act = Read<ActSettings>("ActSettings.xml");
            // the constructor parses the guide thickness; PrintToPDF knows only these two versions
            Assert.Equal(0.5, double.Parse(act.GuideLineThickness));
            Assert.Contains(act.PDFXVersion, new[] { "PDF/X-1a:2001", "PDF/X-1a:2003" });
            Assert.Equal("localhost", new Uri(act.MessageURI).Host);
            Assert.True(act.PresetImageW > 0 && act.PresetImageH > 0);
        }

        [Fact]
        public void EnvSettingsGiveOneSpacePercentagePerSpaceIndex()
        {
            var env = Read<EnvSetting>("EnvSettings.xml");
            Assert.Equal(new List<int> { 50, 25, 50, 25, 50, 25, 25 }, env.SpacePercentages);
        }

        [Fact]
        public void ThemeColorListCoversTheDefaultIndexAndParses()
        {
            var list = Read<List<CmykColorData>>("ThemeColorList.xml");
            // FillSelectedCmykIndex and StrokeSelectedCmykIndex start at 270
            Assert.Equal("0,0,0,100", list[270].Cmyk);
            foreach (var c in list)
            {
                Assert.Equal(3, c.Rgb.Split(',').Select(byte.Parse).Count());
                Assert.Equal(4, c.Cmyk.Split(',').Select(byte.Parse).Count());
            }
        }

        [Fact]
        public void CustomColorListShipsForTheStartToRead()
        {
            // LoadCustomColorList opens it without checking that it exists; a throw there skips the rest of Menu1_Loaded
            Assert.NotNull(Read<List<CustomColorInfo>>("CustomColor.xml"));
        }

        [Theory]
        [InlineData("ReadyMadeSingle.xml", new[] { "PTEXT_NUMBLE1", "PTEXT_TITLE1" })]
        [InlineData("ReadyMadeTwo.xml", new[] { "PTEXT_NUMBLE1", "PTEXT_TITLE1", "PTEXT_NUMBLE2", "PTEXT_TITLE2" })]
        public void ReadyMadeFilesHoldThePageNumberAndTitleTexts(string name, string[] names)
        {
            var data = Read<ReadyMadeData>(name);
            Assert.Equal(names, data.ItemList.Cast<TextData>().Select(t => t.Name).ToArray());
            Assert.All(data.ItemList.Cast<TextData>(), t => Assert.Equal("", t.PastLinkName));
        }

        [Theory]
        [InlineData("共通")]
        [InlineData("表紙")]
        [InlineData("中紙")]
        public void EachPageTypeOffersTheThemesCategoryWithATemplate(string pageAttr)
        {
            // ReMakeCategoryComboBox keeps the CategoryList entries that start with a theme category
            string dir = Path.Combine("Template", "A4", pageAttr);
            string theme = Read<List<ThemeInfo>>("ThemeList.xml")[0].CategoryList[0];
            var category = Read<List<CategoryOrder>>(Path.Combine(dir, "CategoryList.xml")).First(c => c.Name.StartsWith(theme));
            var template = Read<TemplateData>(Path.Combine(dir, category.Name, "001.xml"));
            // the template list shows CanvasImage as a picture
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, template.CanvasImage.Take(4).ToArray());
        }

        [Fact]
        public void EachWizardBookTypeFindsItsThemeAndCategory()
        {
            // SelectThemeFromWizard looks up these names; a miss leaves ThemeCategoryList null for ReMakeCategoryComboBox
            var themes = Read<List<ThemeInfo>>("ThemeList.xml");
            var categories = Read<List<CategoryOrder>>(Path.Combine("Template", "A4", "中紙", "CategoryList.xml"));
            foreach (var name in new[] { "カタログ（左綴じ）", "パンフレット（右綴じ）", "記念誌", "社内報（右綴じ）" })
                Assert.Contains(categories, c => c.Name.StartsWith(themes.Single(t => t.ThemeName == name).CategoryList[0]));
        }

        [Fact]
        public void IccSettingsNameTheProfile()
        {
            var icc = Read<List<IccInfo>>(Path.Combine("ICC", "IccSettings.xml"))[0];
            Assert.EndsWith(".icc", icc.FileName);
        }

        [Fact]
        public void WrapRuleFilesGiveTypeSettingTheKinsokuSets()
        {
            // read as the editor does: new TypeSetting(AppDataDir + "\\"), rule set 0 = LSW001 etc.
            var ts = new TypeSetting(Data + Path.DirectorySeparatorChar);
            Assert.True(ts.IsLineStartWrap(0, '。') && !ts.IsLineStartWrap(0, 'あ'));
            Assert.True(ts.IsLineEndWrap(0, '「') && !ts.IsLineEndWrap(0, '」'));
            Assert.True(ts.IsNoDevideChar(0, '…'));
            Assert.True(ts.IsHangingChar(0, '、'));
            // the wrap settings window resets LSW, LEW and NOR from their _Org copies
            foreach (var f in new[] { "LSW001", "LEW001", "NOR001" })
                Assert.Equal(Read<List<string>>(f + ".xml"), Read<List<string>>(f + "_Org.xml"));
        }
    }
}
