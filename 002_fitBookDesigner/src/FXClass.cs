/*
 * Holds one book page's settings and content, and edits them. Page-wide values sit in fields, and
 * text and images sit in parallel lists. Colour and opacity overrides for named design items live
 * in DesignItemColors and DesignItemOpacities, which share their index with DesignItemNames. A
 * setter can record one of them without the other, so the getters and setters pad whichever list
 * ends too soon. Extra page parameters are kept as a List<PageAdditionalData> in the untyped
 * AdditionalData field, looked up by name plus type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using static fit.BookDesigner.ToolbarBD;

#nullable enable

namespace fit.BookDesigner
{
	/// <summary>
	/// One named, typed record of extra page parameters. Data holds comma-joined values in the
	/// layout that SetAddtionalData writes for its Type.
	/// </summary>
	[System.SerializableAttribute()]
	public class PageAdditionalData
	{
		public string Name = null!;

		public AddtionalTypes Type;

		public string Data = null!;

		/// <summary>
		/// Members start at 1, so a record whose Type was never assigned holds 0, which matches no
		/// named member.
		/// </summary>
		public enum AddtionalTypes
		{

			[System.Xml.Serialization.XmlEnumAttribute("FOUR_SIDE")]
			FOUR_SIDE = 1,
			[System.Xml.Serialization.XmlEnumAttribute("CORNER_R")]
			CORNER_R = 2,
			[System.Xml.Serialization.XmlEnumAttribute("INS_IMAGE")]
			INS_IMAGE = 3,
		}
	}

	//------------------------------------------------------
	// ページデータ
	//------------------------------------------------------
	//  ※システム用の項目と、テンプレート用の項目が混在している。特にテンプレート用は都度使われない項目含む。
	//------------------------------------------------------
	public class PageData
	{
		// Frame
		public enum FrameTypes { NONE = 0, HEADER = 4, FOOTER = 3, OUTER = 5, USHAPED = 2, AROUND = 1 };
		// Side
		public enum PageSides { ODD = 0, EVEN = 1 };
		//全体情報
		public	bool		SpreadTwoPage;					// ページ「見開き」
		public	bool		IsEmptyPage;					// 「空白ページ」の場合はtrue
		public	string		TemplateName;					// テンプレート名
		public string? BackColor;						// 背景色　R,G,B
		public int BackIllustID;                     // 背景イラストのリソースID.イラスト画像指指定時に使用
		public int BackIllustID2;                     // 背景イラストのリソースID.イラスト画像指指定時に使用(見開き時の左側ページ)
		public	int			FrameSideNum;					// 写真枠を囲む辺数（１辺より大きい種別の基本「０」）
		public	string?		FrameColor;						// 写真枠の色
		public	bool		FrameIsRoundCorner;				// 写真枠の制御
		public	FrameTypes	FrameType;						// 写真枠の種別
														// 　　０：なし、１：四辺、２：三辺、３：上下のみ、４：下のみ
		public	PageSides	PageEvenOdd;					// ページ左右区分
		public	ImageRect?	BackIllust;						// 背景イラスト
		public ImageRect? BackIllust2;						// 背景イラスト（見開き時の左側ページ）
		public	Path4Illust? IllustPath1;					// イラスト１片側ページ
		public	Path4Illust? IllustPath2;					// イラスト１見開きページの左側用
		//テキスト/画像情報
		public	List<string>	TextDataList;				// ユーザ入力テキスト
		public	List<string>	TextDefAttrList;			// オリジナルテキスト属性（テンプレデフォルト属性）
		public	List<string>	TextAttrList;				// 入力テキスト属性（オリジナルテキスト属性から取得）
		public	List<string>	TextItemNameList;			// テキスト項目名称
		public	List<bool>		TextOverflowList;			// オーバーフロー
		public	List<List<int>>	TextSpaceValList;			// 字間調整：値（変更なし=0、変更有り=-3）
		public	List<string>	ImageFileList;				// ユーザ選択画像ファイル:開いたフォルダからの相対パス
		public	List<ImageData>	ImageDataList;              // ユーザ選択画像データ
		[XmlIgnore]
		public List<string>? ImageOrgFileListX;           //  最初の画像ファイル（画像拡張の場合のみ）
		public	List<string>?	IllustFileList;				// テンプレ指定イラスト:テンプレトップからの相対パス
		public List<ImageData>? IllustDataList;				// テンプレ指定イラストデータ情報
		public	List<FrameworkElement>?	ObjList;			//　文字・図形・線
		public List<string>? DesignItemNames;				//　透過 項目名
		public List<string>? DesignItemColors;				//	透過	色
		public List<int>? DesignItemOpacities;              //  Transparent int 文字列化するとCPU負荷が高いので
		public byte[]? ThumbnailImage;                     // eBhSaveEx Page毎の縮小表示
		public List<string>? ImageOrgFileList;				// 最初の画像ファイル（画像拡張の場合のみ）
		// テンプレート情報系
		public List<List<FormattedText>>? FmtTextList;  // フォーマット済みテキスト
		public List<List<Geometry>>? TextGeomList;          // テキストの形状情報

		/// <summary>
		/// 　テンプレート情報
		/// </summary> 
		public	string?	TemplateTextData;						// テンプレートでのみ使用　デフォルトテキスト

		/// <summary>
		/// 　ページ追加情報　例：見開きページの切断線オプションを記録する
		/// </summary>		
		public object? AdditionalData;


		//----------------------------------------------------
		// 　     初期化
		//----------------------------------------------------
		public PageData()
		{
			// Every list is created empty so callers can Add without null checks. ObjList,
			// ImageOrgFileList, ImageOrgFileListX, FmtTextList, TextGeomList, TemplateTextData and
			// AdditionalData stay null here. Both background illustration IDs start at -1 rather
			// than 0.
			IsEmptyPage			= true;		// 空白ページ
			SpreadTwoPage		= false;	// 見開きでない
			TemplateName		= "";
			TextDataList		= new List<string>();
			TextAttrList		= new List<string>();
			TextDefAttrList		= new List<string>();
			TextItemNameList	= new List<string>();
			TextOverflowList	= new List<bool>();
			TextSpaceValList	= new List<List<int>>();
			ImageFileList		= new List<string>();
			ImageDataList		= new List<ImageData>();
			IllustFileList		= new List<string>();
			IllustDataList		= new List<ImageData>();
			DesignItemNames		= new List<string>();
			DesignItemColors	= new List<string>();
			DesignItemOpacities = new List<int>();
			BackIllust = BackIllust2 = null;
			BackColor			= "0,0,0,0";			// 背景色　R,G,B
			FrameType			= FrameTypes.NONE;		// 写真枠の種別
			FrameColor			= "";					// 写真枠のカラー
			ThumbnailImage		= null;
			BackIllustID = BackIllustID2 = -1;
			IllustPath1 = IllustPath2 = null;
		}

		/// <summary>
		/// Runs the default constructor first, then replaces a default list only where the argument
		/// is non-null. Supplied lists are stored by reference, not copied. ObjList is never null
		/// after this constructor.
		/// </summary>
		public PageData(bool SpreadTwoPage, string TemplateName,
						    List<string>? TextList = null, List<string>? AttrList = null,
						    List<string>? ImageList = null, List<FrameworkElement>? ObjList = null) : this()
		{
			IsEmptyPage			= false;
			this.SpreadTwoPage	= SpreadTwoPage;
			this.TemplateName	= TemplateName;
			if (TextList		!= null) this.TextDataList	= TextList;
			if (AttrList		!= null) this.TextAttrList	= AttrList;
			if (ImageList		!= null) this.ImageFileList	= ImageList;
			if (ObjList			!= null) this.ObjList		= ObjList;
			else this.ObjList = new List<FrameworkElement>();
		}

		//----------------------------------------------------
		// 　　テンプレート変更時用に既存のテキスト情報なども引き継ぎます
		//	  配置枠と引き継ぎ枠が完璧に同じである事が前提
		//----------------------------------------------------
		public void CopyForTemplateChange(PageData CurPage)
		{
			// Assigns references, so afterwards both pages share the same list objects and an edit
			// through either page shows in the other. Not carried over are the illustration lists
			// and paths, ObjList, SpreadTwoPage, PageEvenOdd, the background IDs, ThumbnailImage
			// and AdditionalData. TemplateName is also taken from CurPage, so this page ends up
			// with CurPage's name.
			this.TextDataList		= CurPage.TextDataList;
			this.TextAttrList		= CurPage.TextAttrList;
			this.TextDefAttrList	= CurPage.TextDefAttrList;
			this.TextItemNameList	= CurPage.TextItemNameList;
			this.TextOverflowList	= CurPage.TextOverflowList;
			this.TextSpaceValList	= CurPage.TextSpaceValList;
			this.ImageFileList		= CurPage.ImageFileList;
			this.ImageDataList		= CurPage.ImageDataList;
			this.DesignItemNames	= CurPage.DesignItemNames;
			this.DesignItemColors	= CurPage.DesignItemColors;
			this.BackIllust			= CurPage.BackIllust;
			this.BackIllust2		= CurPage.BackIllust2;
			this.BackColor			= CurPage.BackColor;
			this.FrameType			= CurPage.FrameType;
			this.FrameColor			= CurPage.FrameColor;
			this.FrameIsRoundCorner	= CurPage.FrameIsRoundCorner;
			this.IsEmptyPage		= false;
			this.TemplateName		= CurPage.TemplateName;
			this.DesignItemOpacities = CurPage.DesignItemOpacities;
		}

		//----------------------------------------------------
		// 　　透過記録
		//----------------------------------------------------
		public void SetItemTransparent(string strName, int Transparent)
		{
			// DesignItemNames is the key list; IndexOf returns the first matching position, and
			// that index is used into the opacity list.
			if(this.DesignItemNames.Contains(strName) == true)
			{
				// 設定済みの場合、分離して再設定
				int i = DesignItemNames.IndexOf(strName);
				this.DesignItemNames[i] = strName;
				// If a colour was set first, the opacity list can end before i, so it is padded
				// with 0 up to i before the value is set or appended there.
				while (DesignItemOpacities.Count < i) DesignItemOpacities.Add(0);
				if (DesignItemOpacities.Count > i)	DesignItemOpacities[i] = Transparent;
				else								DesignItemOpacities.Add(Transparent);
			}
			else
			{
				// 新規の場合は追加
				this.DesignItemNames.Add(strName);
				// A new name extends only the name and opacity lists. The colour list is left one
				// entry behind. Example: names [A], colours [c], opacities [50]; after
				// SetItemTransparent("B", 30), names are [A,B], opacities are [50,30] and colours
				// still hold one entry, which the colour methods pad later.
				this.DesignItemOpacities.Add(Transparent);
			}
		}

		//----------------------------------------------------
		// 　　色記録
		//----------------------------------------------------
		public void SetItemColor(string strName, Color color)
		{
			if(this.DesignItemNames.Contains(strName) == true)
			{
				// 設定済みの場合、分離して再設定
				int i = DesignItemNames.IndexOf(strName);
				this.DesignItemNames[i] = strName;
				// If an opacity was recorded for this name before any colour, the list can be
				// shorter than i, so it is padded with empty entries before indexing.
				while (this.DesignItemColors.Count <= i) this.DesignItemColors.Add("");
				this.DesignItemColors[i] = ColorToString(color);
			}
			else
			{
				// 新規の場合は追加
				this.DesignItemNames.Add(strName);
				// A new name extends only the name and colour lists, which is why
				// SetItemTransparent pads and GetItemTransparent checks Count before indexing.
				this.DesignItemColors.Add(ToolbarBD.ColorToString(color));
			}
		}

		// 文字列で記録可能
		public void SetItemColor(string strName, string strColor)
		{
			if (strName == null) Debug.WriteLine("");
			if (strName.StartsWith("CIRCLE_"))
				Debug.WriteLine("");
			// Same shared-index logic as the Color overload, but strColor is stored unchanged, so
			// the caller decides its format.
			if (this.DesignItemNames.Contains(strName) == true)
			{
				// 設定済みの場合、分離して再設定
				int i = DesignItemNames.IndexOf(strName);
				this.DesignItemNames[i] = strName;
				while (this.DesignItemColors.Count <= i) this.DesignItemColors.Add("");
				this.DesignItemColors[i] = strColor;
			}
			else
			{
				// 新規の場合は追加
				this.DesignItemNames.Add(strName);
				this.DesignItemColors.Add(strColor);
			}
		}

		/// <summary>
		/// Returns false for an unknown name or an empty colour entry. It calls GetItemColor with
		/// no default, so a short colour list gets padded, and the notice shown, as a side effect
		/// of this check.
		/// </summary>
		public bool IsExistItemColor(string strName)
		{
			if (DesignItemNames.Contains(strName) == false) return false;
			if (this.GetItemColor(strName) == "") return false;
			return true;
		}

		//----------------------------------------------------
		// 　　色取得
		//----------------------------------------------------
		public string GetItemColor(string strName, params object[] additional)
		{
			try
			{
				if (this.DesignItemNames.Contains(strName) == true)
				{
					int i = DesignItemNames.IndexOf(strName);

					// The optional additional[0] is a fallback colour string. One entry is
					// appended when the list has none at i, or an existing empty entry is filled.
					// Example: names [A,B], colours [x]; GetItemColor("B", "y") appends "y" and
					// returns "y".
					if (additional != null && additional.Length > 0 &&
						this.DesignItemColors.Count <= i)
						this.DesignItemColors.Add((string)additional[0]);
					else
					if (additional != null && additional.Length > 0 &&
						this.DesignItemColors[i] == "")
						this.DesignItemColors[i] = (string)additional[0];

					// With no fallback, the last colour is repeated until index i exists, and the
					// user is told the shape's colour may differ from the one they set. Example:
					// colours [r] with i = 2 become [r,r,r], and "r" is returned.
					if (this.DesignItemColors.Count <= i)
					{
						while (this.DesignItemColors.Count <= i)
						{
							this.DesignItemColors.Add(DesignItemColors[DesignItemColors.Count - 1]);
						}
						MessageBox2.ShowOK(
							"選択ページの「色情報」に問題があるため「補正処理」を行いました。" + Environment.NewLine +
							"補正処理により図形の色が「設定色」と異なってしまった可能性があります。" + Environment.NewLine +
							"色情報が元どおりなのか確認を行い、必要に応じて再設定をしてください。" + Environment.NewLine +
							"詳しくは、下記記事をご参照ください（クリックするとブラウザが開きます）" + Environment.NewLine + Environment.NewLine,
							"色情報の調整処理", "確認(_O)", MessageBoxImage.Asterisk, true, "https://docs.example/howto/howto-234/", "色設定の確認方法");
					}
					return DesignItemColors[i];
				}
			}
			catch (Exception err)
			{
				// Any exception, including a failed cast of additional[0] to string, is reported
				// here and the method falls through to return "".
				DispExceptionMessage(err, null, "GetItemColor", "");
			}
			// Also reached for a name that was never recorded.
			return "";
		}

		//----------------------------------------------------
		// 　　透過度合取得
		//----------------------------------------------------
		public int GetItemTransparent(string strName, Shape shape)
		{
			// A recorded opacity wins. A known name without one falls back to the shape's own
			// Transparent, which requires shape to be an MShape. An unknown name returns 0 and
			// never touches shape.
			if (this.DesignItemNames.Contains(strName) == true)
			{
				int i = DesignItemNames.IndexOf(strName);

				if (DesignItemOpacities.Count > i) return DesignItemOpacities[i];
				return ((MShape)shape).Transparent;
			}
			return 0;
		}

		//----------------------------------------------
		//	補足情報取得
		//----------------------------------------------
		public PageAdditionalData? GetAdditionalData(string Name, PageAdditionalData.AddtionalTypes Type)
		{
			if (this.AdditionalData == null) return null;
			// An exact type comparison, so anything stored in AdditionalData other than a
			// List<PageAdditionalData> makes every lookup return null.
			if (this.AdditionalData.GetType() != typeof(List<PageAdditionalData>)) return null;
			List<PageAdditionalData> list = (List<PageAdditionalData>)this.AdditionalData;
			PageAdditionalData? AD = null;
			// Both Type and Name must match; the first such entry is returned.
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].Type == Type && list[i].Name == Name)
				{
					AD = list[i];
					break;
				}
			}
			return AD;
		}

		/// <summary>
		/// 見開きページパラメータ記録
		/// </summary>
		/// <param name="Name"></param>
		/// <param name="Type"></param>
		/// <param name="datas"></param>
		public void SetAddtionalData(string Name, PageAdditionalData.AddtionalTypes Type, object?[] datas)
		{
			// The list is created on first use. Reusing an existing entry keeps each name/type
			// pair unique, and a repeat call only overwrites Data.
			if (this.AdditionalData == null) this.AdditionalData = new List<PageAdditionalData>();
			List<PageAdditionalData> list = (List<PageAdditionalData>)this.AdditionalData;
			PageAdditionalData? AD = GetAdditionalData(Name, Type);
			if (AD == null)
			{
				AD = new PageAdditionalData();
				AD.Name = Name;
				AD.Type = Type;
				list.Add(AD);
			}
			switch (Type)
			{
				case PageAdditionalData.AddtionalTypes.FOUR_SIDE:
					// Each element is unboxed straight to double, so a boxed int throws
					// InvalidCastException. With a '.' decimal separator, [10.0, 5.5, 0.0, 2.0]
					// gives "10,5.5,0,2".
					AD.Data = $"{(double)datas[0]!},{(double)datas[1]!},{(double)datas[2]!},{(double)datas[3]!}";
					break;
				case PageAdditionalData.AddtionalTypes.CORNER_R:
					AD.Data = $"{(double)datas[0]!}";
					break;
				case PageAdditionalData.AddtionalTypes.INS_IMAGE:	// Name and Shape.Transparent
					// Five comma-joined fields, a string then four doubles, so datas must hold at
					// least five elements.
					AD.Data = $"{(string)datas[0]!},{(double)datas[1]!},{(double)datas[2]!},{(double)datas[3]!},{(double)datas[4]!}";
					break;
			}
		}
	}
}
