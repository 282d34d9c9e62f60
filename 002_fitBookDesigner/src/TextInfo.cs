/*
 * Holds one character's layout results and exposes them through read-only string properties. These
 * properties format the stored numbers to fixed decimals and turn character-type codes into text
 * labels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace fit.BookDesigner
{
    class TextInfo
    {
        public char Content;
        public double TextWidth;
        public int LineNum;
        public int ParagraphIndex;
        public Point Pos;
        public double SpaceAdjValue;
        public double Baseline;
        public TypeSetting.CharTypes[] charTypes;
        public List<double> SideBearings = null;

        /// <summary>
        /// Labels are indexed by each CharTypes value as an integer, so their order must follow the
        /// enum's numbering; the last label also stands for -1.
        /// </summary>
        string[] typeLabels = new string[] {"平仮名", "カタカナ(半角)", "カタカナ(全角)", "英字(半角)","英字(全角)","数字(半角)","数字(全角)","漢数字","始め括弧類","終わり括弧類","ハイフン",
            "区切り文字","中点類","句点類","読点","分離禁止文字","繰り返し記号","長音記号","小書きの仮名","前置省略記号","後置省略記号","和字間隔","等号記号","演算記号",
            "広義の英数字", "前置省略記号(半角)","漢字など" };

        
        [System.ComponentModel.DataAnnotations.Display(Name = "文字")]
        public string Text { get { return Content.ToString(); } }

        [System.ComponentModel.DataAnnotations.Display(Name = "幅")]
        public string Width { get { return TextWidth.ToString("F2"); } }

        public string 行 { get { return LineNum.ToString(); } }

        [System.ComponentModel.DataAnnotations.Display(Name = "文字種")]
        public string ChrTypes
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // charTypes must be assigned before this is read, since a null array throws here.
                for (int i = 0; i < charTypes.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    int tmpType = (int)charTypes[i];
                    // A value of -1 maps to the last label, codes past the table fall back to the
                    // enum name, and the entries are joined with ", ", e.g. two types give "label,
                    // label".
                    if(tmpType == -1) sb.Append( typeLabels[typeLabels.Length - 1]);
                    else if(tmpType >= typeLabels.Length) sb.Append(charTypes[i].ToString());
                    else sb.Append(typeLabels[(int)charTypes[i]]);                
                }

                return sb.ToString(); 
            }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "空き調整")]
        public string SpaceAdj { get { return SpaceAdjValue.ToString("F1"); }}
        
        public string 段 { get { return ParagraphIndex.ToString(); } }

        [System.ComponentModel.DataAnnotations.Display(Name = "四隅Bearing")]
        public string Bearings
        {
            get
            {
                // A null list gives an empty string; otherwise at least five values are needed,
                // shown as top, bottom, left, right and height.
                if (SideBearings == null) return "";
                else return string.Format("上=[{0}], 下=[{1}], 左=[{2}], 右=[{3}], 高さ=[{4}]",
                         SideBearings[0].ToString("F2"), SideBearings[1].ToString("F2"), SideBearings[2].ToString("F2"), SideBearings[3].ToString("F2"), SideBearings[4].ToString("F2"));
            }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "Baseline(%)")]
        public string StrBaseline
        {
            // Two decimals are shown, e.g. 3.14159 becomes "3.14".
            get { return string.Format("{0}", Baseline.ToString("F2")); }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "座標")]
        public string StrPos
        {
            // Each coordinate is shown with one decimal in the current culture, e.g. (10.26, 3)
            // becomes "10.3,3.0".
            get { return string.Format("{0},{1}", Pos.X.ToString("F1"), Pos.Y.ToString("F1")); }
        }
    }
}
