/*
 * Records for the undo/redo history. UndoData is one history entry: its Datas and NowDatas arrays
 * carry the before and after objects. The other classes are payload types that can sit in those
 * arrays, one each for text, image attributes, frame design, background illustration, background
 * color, template change, page insertion and page deletion. The classes have no behavior: every
 * field is public and is filled and read elsewhere, so an unset field keeps its default of null, 0
 * or false.
 */
using System;
using System.Collections.Generic;

namespace fit.BookDesigner
{
    /// <summary>
    /// 履歴（アンドゥ／リドゥ）１件分
    /// </summary>
    public class UndoData
    {
        public object[] Datas;          // 変更前（MShape, ImageRect, Path, TextArea または Undo～ クラス）
        public object[] NowDatas;       // 変更後
        public UndoManager.DataTypes Type;
        public int PageNumber;
        public int PageCount;
        public int CollectionIndex;
        public bool NoReLoadImage;
        public UndoManager.UndoReason Reason;
        public SubTypes SubType;
    }

    /// <summary>
    /// テキスト内容の変更（配列は同じ添字で対応）
    /// </summary>
    public class UndoTextUpdate
    {
        public string[] Names;
        public string[] TextContents;
        public string[] Attibutes;
        public string[] AfterTexts;
        public string[] AfterAttrs;
        public string[] DefAttrs;
        public string[] AfterDefAttrs;
        public int[] PageIndexes;
        public int CursorPos = -1;          // -1 はカーソル位置を戻さない
        public int SelectedRange;           // 適用範囲（NumbleApplyRange の選択番号）
        public bool ForNumbleOrTitle;       // ノンブル・柱の変更
        public string RootTextName;         // リンクの先頭テキスト（null はなし）
    }

    /// <summary>
    /// テキスト属性の変更
    /// </summary>
    public class UndoTextAttr
    {
        public string Name;
        public bool IsDefault;              // 既定属性（DefAttrib）の変更
        public string Attibutes;
        public string AfterAttr;
    }

    /// <summary>
    /// 画像属性の範囲適用（BeforeValues の位置は "ページ,画像" のキーで引く）
    /// </summary>
    public class UndoImageAttr
    {
        public ToolbarBD.ApplyRanges Range;
        public ToolbarBD.ApplyAttributes Attr;
        public List<object> BeforeValues;
        /// <summary>
        /// Created empty with each instance, whereas BeforeValues stays null until assigned, so
        /// code that fills this map must also set BeforeValues before indexing into it.
        /// </summary>
        public Dictionary<string, int> dicKeyToValueIndex = new Dictionary<string, int>();
    }

    /// <summary>
    /// 枠デザインの変更
    /// </summary>
    public class UndoFrameDesign
    {
        public int ApplyRange;
        public int Type;
        public string strChgColor;
        public bool CornerR;
        public string[] strOrgColors;
        public int[] OrgTypes;
        public bool[] OrgCornerRs;
    }

    /// <summary>
    /// 背景イラストの変更
    /// </summary>
    public class UndoBackIllust
    {
        public int ApplyRange;
        public string IllustName;
        public string strChgColor;
        public string[] OrgIllustNames;
        public string[] strColors;
    }

    /// <summary>
    /// 背景色の変更
    /// </summary>
    public class UndoBackColor
    {
        public int ApplyRange;
        public string strChgColor;
        public string[] strColors;
    }

    /// <summary>
    /// テンプレートの変更（変更前のブックを保存したファイル）
    /// </summary>
    public class UndoTemplateChg
    {
        /// <summary>
        /// The book state before the change is not held in memory, only the name of the file it was
        /// saved to, so this entry depends on that file still existing.
        /// </summary>
        public string DataFileName;
        public string TemplateName;
        public string TempCategoryName;
    }

    /// <summary>
    /// ページ挿入（挿入前のブックを保存したファイル）
    /// </summary>
    public class UndoInsertPage
    {
        /// <summary>
        /// Like UndoDeletePage, this holds only the saved file's name, not the page data itself.
        /// </summary>
        public string DataFileName;
    }

    /// <summary>
    /// ページ削除（削除前のブックを保存したファイル）
    /// </summary>
    public class UndoDeletePage
    {
        public string DataFileName;
    }
}
