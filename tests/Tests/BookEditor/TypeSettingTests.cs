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
    // TypeSetting: the character classes and the wrap rules as TextArea's layout asks them, with
    // the wrap lists read from the files the wrap-character window (WrapCharSettings) writes.
    public class TypeSettingTests
    {
        static string NewDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "typeset" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir + Path.DirectorySeparatorChar;
        }

        // as WrapCharSettings.OkButton_Click saves a list
        static void SaveList(string file, params string[] chars)
        {
            using (var sw = new StreamWriter(file, false, new UTF8Encoding(false)))
                new XmlSerializer(typeof(List<string>)).Serialize(sw, chars.ToList());
        }

        [Fact]
        public void WrapRulesComeFromTheListsOfTheirWrapIndex()
        {
            string dir = NewDataDir();
            SaveList(dir + "LSW001.xml", "。", "ー");
            SaveList(dir + "LEW002.xml", "（");
            SaveList(dir + "NOR001.xml", "…");
            SaveList(dir + "LOW001.xml", "、");
            var ts = new TypeSetting(dir);

            Assert.True(ts.IsLineStartWrap(0, 'ー'));
            Assert.False(ts.IsLineStartWrap(1, 'ー'));      // index 1 reads the *002 files
            Assert.True(ts.IsLineEndWrap(1, '（'));
            Assert.False(ts.IsLineEndWrap(0, '（'));
            Assert.True(ts.IsNoDevideChar(0, '…'));
            Assert.True(ts.IsHangingChar(0, '、'));
            Assert.False(ts.IsHangingChar(0, '。'));

            // after the window saves, RefreshDictionary takes the new list
            SaveList(dir + "LSW001.xml", "っ");
            ts.RefreshDictionary();
            Assert.True(ts.IsLineStartWrap(0, 'っ'));
            Assert.False(ts.IsLineStartWrap(0, 'ー'));
        }

        [Fact]
        public void CharacterClassesKeepTheOrdinalsOfTextInfoAndCharAdjustValues()
        {
            var ts = new TypeSetting(NewDataDir());
            // TextInfo labels and GetTotalPackSize index by these ordinals
            Assert.Equal(new[] { 8, 9, 12, 13, 14, 24, 26 }, new[] { TypeSetting.CharTypes.IsStBracket, TypeSetting.CharTypes.IsExBracket,
                TypeSetting.CharTypes.IsCenterDot, TypeSetting.CharTypes.IsPeriod, TypeSetting.CharTypes.IsComma,
                TypeSetting.CharTypes.IsWideAlphaNum, TypeSetting.CharTypes.IsAnother }.Select(t => (int)t).ToArray());

            var open = ts.GetCharTypes('「');
            Assert.True(ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, open));
            Assert.True(ts.IsExistCharType(TypeSetting.CharTypes.IsStBracketZ, open));
            // PackBySpaceOneLine: the percentage of the matching class, -1 for any other
            Assert.Equal(ts.CharAdjustValues[8], ts.GetPackSpacePercentage(TypeSetting.CharTypes.IsStBracket, open));
            Assert.Equal(-1, ts.GetPackSpacePercentage(TypeSetting.CharTypes.IsExBracket, open));
            // half-width brackets are not packed, but stop the Japanese-Latin gap
            Assert.False(ts.IsMatchCharType(TypeSetting.CharTypes.IsStBracket, '('));
            Assert.True(ts.IsMatchCharType(TypeSetting.CharTypes.IsStBracketH, '('));

            // half-width kana count as Latin, so TextArea asks IsLatin && !IsKatakanaH
            Assert.True(ts.IsLatin('ｱ') && ts.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, 'ｱ'));
            Assert.False(ts.IsLatin('あ'));
            Assert.Equal(new[] { TypeSetting.CharTypes.IsAnother }, ts.GetCharTypes('漢'));
            // digits join a numeric run that CheckNoDevideStrings keeps on one line
            Assert.True(ts.IsMatchCharType(TypeSetting.CharTypes.IsNumRelations, '7'));
            Assert.True(ts.IsMatchCharType(TypeSetting.CharTypes.IsWideAlphaNum, 'g'));
        }

        [Fact]
        public void JapaneseLatinGapsAreMarkedAtBothEndsOfALatinRun()
        {
            var ts = new TypeSetting(NewDataDir());
            var types = new List<int>();
            ts.AnalyzeTextForCharType(new List<string> { "日", "W", "e", "b", "の", "a", " ", "b" }, ref types);
            // 1: gap before (after Japanese), 4: gap after (before Japanese); a space ends the run
            Assert.Equal(new[] { 0, 1, 0, 4, 0, 1, 0, 0 }, types.ToArray());
        }

        [Fact]
        public void KerningIsGivenOnlyForKnownPairs()
        {
            var ts = new TypeSetting(NewDataDir());
            short amount = 0;
            Assert.True(ts.GetKerningShiftValue('A', 'V', ref amount));
            Assert.True(amount < 0);
            short untouched = 5;
            Assert.False(ts.GetKerningShiftValue('A', 'B', ref untouched));
            Assert.Equal(5, untouched);
        }
    }
}
