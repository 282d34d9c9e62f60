/*
 * Declares the state of a text frame. The read-write properties hold the persisted side as
 * strings, flags and counts: the joined text, the attribute and default-attribute XML, spacing
 * values, link names, direction, frame kinds and the group. Public fields hold the runtime side.
 * These include the links to neighbouring frames in a chain and the per-character lists that
 * layout and drawing index by character position. They also include per-paragraph lists, font
 * caches, caret and selection state, layout and drawing flags, and timers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace fit.BookDesigner
{
    /// <summary>
    /// テキストエリアの状態
    /// コピー・アンドゥ・貼り付けは XamlWriter/XamlReader を通るため、それを越えて残す値は
    /// public な読み書きプロパティにし、それ以外（実行時だけの状態・他オブジェクトへの参照）は
    /// フィールドにする（フィールドは XamlWriter が書き出さない）。
    /// </summary>
    public partial class TextArea : System.Windows.Controls.Control, IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        #region コピー・保存で引き継ぐ状態（プロパティ）

        /// <summary>TextList を連結したテキスト</summary>
        public string Text { get; set; } = "";
        /// <summary>AttrList の XML 文字列</summary>
        public string Attrib { get; set; } = "";
        /// <summary>DefAttr の XML 文字列</summary>
        public string DefAttrib { get; set; } = "";
        /// <summary>SpacePercentages のカンマ区切り文字列</summary>
        public string SpaceValues { get; set; } = "";
        /// <summary>連結してある次の枠名（""＝なし）</summary>
        public string LinkName { get; set; } = "";
        /// <summary>連結してた前の枠名（""＝なし）</summary>
        public string PastLinkName { get; set; } = "";
        /// <summary>false＝横組み、true＝縦組み</summary>
        public bool Dir { get; set; }
        /// <summary>仮ノンブル専用の枠</summary>
        public bool PageNumber { get; set; }
        /// <summary>タイトル専用の枠</summary>
        public bool PageTitle { get; set; }
        /// <summary>段落形式の枠</summary>
        public bool IsParagraph { get; set; }
        /// <summary>原稿用紙グリッド表示</summary>
        public bool GridDisp { get; set; }
        /// <summary>縦中横自動判定</summary>
        public bool AutoHtoV { get; set; }
        /// <summary>字詰め</summary>
        public int CharCount { get; set; }
        /// <summary>行詰め数</summary>
        public int LineCount { get; set; }
        /// <summary>グループ番号（-1＝グループなし）</summary>
        public int GroupIndex { get; set; } = -1;

        #endregion

        #region 連結枠

        /// <summary>
        /// The owning toolbar, used for unit conversion, settings and toolbar controls. It may be
        /// null, and SetCurrentPosAttrToScreen checks for that.
        /// </summary>
        public ToolbarBD myParent;
        /// <summary>
        /// A chain is walked from RootTextArea through NextTextArea. OriginTextArea, when set, is
        /// preferred over RootTextArea as the owner of flowed-in text.
        /// </summary>
        public TextArea NextTextArea;
        public TextArea PastTextArea;
        public TextArea RootTextArea;
        public TextArea OriginTextArea;
        /// <summary>-1＝先頭枠、それ以外はルート枠の TextList におけるこの枠の開始位置</summary>
        public int LinkTextStringIndex = -1;
        public bool AlreadyFocusLink;
        /// <summary>
        /// When false, no link mark to the next frame is drawn.
        /// </summary>
        public bool IsDisplayLinkMark;

        #endregion

        #region テキストと文字ごとのリスト

        /// <summary>
        /// TextList holds one string per character position. AttrList runs parallel to it but may
        /// be shorter, so readers check its Count before indexing.
        /// </summary>
        public List<string> TextList = new List<string>();
        public List<List<Attr>> AttrList = new List<List<Attr>>();
        /// <summary>
        /// The frame-wide fallback for any attribute a character does not carry itself.
        /// </summary>
        public List<Attr> DefAttr = new List<Attr>();
        /// <summary>次に入力する文字に付ける属性</summary>
        public List<Attr> CurPosAttrs = new List<Attr>();
        public List<int> SpacePercentages = new List<int>();
        public int WrapIndex;

        /// <summary>
        /// Per-character layout and drawing results, indexed by character position like TextList.
        /// Some of them are padded with false or null when a later position is written first.
        /// </summary>
        public List<Point> posList = new List<Point>();
        public List<Point> cursorPosList = new List<Point>();
        public List<double> listFontSizeEm = new List<double>();
        public List<double> widthList = new List<double>();
        public List<double> widthListOrg = new List<double>();
        public List<double> heightList = new List<double>();
        public List<int> LineIndexList = new List<int>();
        public List<TypeSetting.CharTypes[]> listTypes = new List<TypeSetting.CharTypes[]>();
        public List<int> listTxtType = new List<int>();
        /// <summary>
        /// One flag per character in both text directions. Start and end positions of
        /// horizontal-in-vertical runs are appended to the two index lists.
        /// </summary>
        public List<bool> listHorzInVert = new List<bool>();
        public List<int> listHorzInVertStIndex = new List<int>();
        public List<int> listHorzInVertExIndex = new List<int>();
        public List<bool> listAlphabet = new List<bool>();
        public List<bool> listForceR270 = new List<bool>();
        public List<bool> listProportional = new List<bool>();
        /// <summary>
        /// listFT caches horizontal FormattedText per position and is cleared to force rebuilding.
        /// listFTv holds the vertical-text FormattedText, with null gaps.
        /// </summary>
        public List<FormattedText> listFT = new List<FormattedText>();
        public List<FormattedText> listFTv = new List<FormattedText>();
        public List<Geometry> listTextGeom = new List<Geometry>();
        public List<string> listFontName = new List<string>();
        public List<string> listFontNameE = new List<string>();
        public List<Color> listColor = new List<Color>();
        public List<bool> listBold = new List<bool>();
        public List<bool> listItalic = new List<bool>();
        public List<bool> listUnderline = new List<bool>();
        public List<bool> listOutline = new List<bool>();
        /// <summary>
        /// Per-character superscript and subscript flags, never both true at one position.
        /// </summary>
        public List<bool> ListSuperScript = new List<bool>();
        public List<bool> ListSubScript = new List<bool>();
        public List<double> listShift = new List<double>();
        public List<int> listLineSp = new List<int>();
        public List<bool> listLineAutoFeed = new List<bool>();
        public List<bool> listPosAdjustFlg = new List<bool>();
        public List<double> listBracketShiftSt = new List<double>();
        public List<double> listBracketShiftEx = new List<double>();
        public List<bool> ExistMojiTsumeList = new List<bool>();
        public List<double> RBearingList = new List<double>();
        public List<double> LBearingList = new List<double>();
        public List<double> spaceAdjList = new List<double>();
        public List<bool> NoDispCharList = new List<bool>();
        public List<int> listParagraphIndex = new List<int>();
        public Dictionary<int, double> dicIndexToOrgFontSz = new Dictionary<int, double>();

        // 段落ごと
        public List<double> ParaIndentStList = new List<double>();
        public List<double> ParaIndentExList = new List<double>();
        public List<int> ParaLineSpList = new List<int>();
        public List<int> ParaJustifyList = new List<int>();

        // フォントキャッシュ
        public Dictionary<string, WaterTrans.TypeLoader.TypefaceInfo> dicFontName2TypefaceInfo = new Dictionary<string, WaterTrans.TypeLoader.TypefaceInfo>();
        /// <summary>
        /// Caches keyed by font name.
        /// </summary>
        public Dictionary<string, WaterTrans.TypeLoader.SingleGlyphConverter> dicFontName2SGT = new Dictionary<string, WaterTrans.TypeLoader.SingleGlyphConverter>();
        public Dictionary<string, WaterTrans.TypeLoader.SingleGlyphConverter> dicFontName2SGT2 = new Dictionary<string, WaterTrans.TypeLoader.SingleGlyphConverter>();

        // デバッグ用
        public List<List<double>> list4VertTextDebug = new List<List<double>>();
        public List<double> listBaseline4Debug = new List<double>();

        #endregion

        #region キャレット・選択・入力

        /// <summary>キャレット位置 0..TextList.Count</summary>
        public int currentPos;
        /// <summary>
        /// A value of -1 at both ends means no selection; ProcessAllSelectText resets other frames
        /// in the chain to this.
        /// </summary>
        public int selectRangeBegin = -1;
        public int selectRangeEnd = -1;
        /// <summary>
        /// Set to the caret position while a rubber-band drag is on, and -1 otherwise.
        /// </summary>
        public int SelectPosCandidate = -1;
        /// <summary>
        /// Used together with ProcessAllSelectText, which clears or deselects the other frames of a
        /// chain when all text is selected.
        /// </summary>
        public bool AllSelectMode;
        public bool insertMode = true;
        public bool BeforeLineLastCh;
        public bool keyInFinish;
        public bool focusReady;
        public bool ForceFocus;
        public bool StopTextInput;
        public bool IsHoldSurrogate1stChar;
        public char HoldSurrogate1st;
        public bool StopUpdateTextArray2String;
        public bool DontResetCurrentPos;
        public Storyboard storyCaret;
        internal ImeSupport imeSupport;

        #endregion

        #region レイアウト・描画

        /// <summary>true にすると次の描画でレイアウトをやり直す（描画側で false に戻す）</summary>
        public bool InvalidateLayout = true;
        /// <summary>
        /// Together with OverflowIndex, this describes text that did not fit; the index starts at
        /// -1.
        /// </summary>
        public bool OverflowArea;
        public int OverflowIndex = -1;
        /// <summary>-1＝全文字を描画、それ以外は描画する文字数</summary>
        public int limittedCount = -1;
        /// <summary>
        /// Layout state carried between the per-character and per-line passes of a frame.
        /// </summary>
        public int LayoutLineIndex;
        public bool overflowErrDisp;
        public bool errorOccured;
        public bool DummyTextDraw;
        public bool ForPrint;
        public bool ForProtection;
        public bool IsForThumbnail;
        public bool IsSelected;
        public bool IsEntered;
        public bool mouseIsInside;
        public bool forFocusedDraw;
        public bool IsOriginalText;
        public bool DispTextNum;
        public int TextSortedNum;
        public double X1;
        public double Y1;

        // 1行に収める調整
        public bool DoAdjustOneLineAtFirst;
        public bool DoAdjustOneLineIsRunning;
        public bool DoAdjustFontSizeAtFirst;
        public double OrgIndent1BeforeAdjOneLine;
        public double OrgIndent2BeforeAdjOneLine;
        public int FontSmallRatio4AdjOneLine;
        public bool SizeAdjustErrDisplayed;

        // 描画例外
        public int RenderExceptionCnt;
        public Exception renderEx;

        // タイマー
        public DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Several dispatcher timers, each held in its own field.
        /// </summary>
        public DispatcherTimer dispatcherTimerIV;
        public DispatcherTimer dispatcherTimerIV2;
        public DispatcherTimer dispatcherTimerIV3;
        public DispatcherTimer dispatcherTimerEX;

        #endregion
    }
}
