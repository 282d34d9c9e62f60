/*
 * Builds the program's catalogue of installed fonts and handles the toolbar's text-style controls.
 * LoadFontsFromDirectory takes the .ttf and .ttc files in the system Fonts folder whose names
 * appear among the values of regKeyFonts. It reads their family names through
 * PrivateFontCollection and passes each one to AddAllStyleFontNameDic, which parses the file's
 * name table byte by byte. That method keys each face as "Family" or "Family (Style)" and records
 * clashing files in the shared duplicate lists, which end the run with a message and a batch file.
 * GetJapaneseFontFiles fills fontListEng, which CreateFontName2ListKeyEN reads when it has no
 * cached XML, so it must run first. The toolbar handlers pass each change to SetTextAreaAttribute
 * unless CantUpdAttr2SelectText is set.
 */
#define USE_ORIGINALCTRLDATA
#define USE_DISPOSE_EACHPAGE_SPREAD

using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using MouseButton = System.Windows.Input.MouseButton;


using System.IO;
using System.Diagnostics;

using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Win32;
using System.Text;
using System.Windows.Documents;
using System.Security;
using System.Security.Permissions;
using Ionic.Zip;
using System.Windows.Threading;


using C1.WPF;
using C1.WPF.Docking;
using System.Collections.Concurrent;
using C1.WPF.Toolbar;
using System.Windows.Markup;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Globalization;

namespace fit.BookDesigner
{
	/// <summary>
	/// ToolbarBD.xaml の相互作用ロジック
	/// </summary>
	public partial class ToolbarBD : System.Windows.Controls.UserControl
	{
		#region フォント登録解除

		/// <summary>
		/// 名前からローカルディレクトリに登録
		/// ファイルを探して、すべてをマップに登録して返す。
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, string> LoadFontsFromDirectory()
		{
			// Result map: the key is a family name, optionally followed by " (Style)", and the
			// value is the font file's full path, with "#n" appended for face n of a .ttc
			// collection.
			Dictionary<string, string> foundFonts = new Dictionary<string, string>();
			string strFontPath = "";
			try
			{
				// The registry map is filled only while it is empty, so the key is read on the
				// first call and closed afterwards. It maps the upper-cased value (a file name) to
				// the value name, for example "foo.ttf" becomes key "FOO.TTF" with value "Foo
				// (TrueType)".
				if (dicFontFileNmToFontName.Count == 0)
				{
					string[] aKeyNames = regKeyFonts.GetValueNames();
					// キー[フォントファイル名]　値[○○○(TrueType)名]
					for (int ii = 0; ii < aKeyNames.Length; ii++)
					{
						// The value is upper-cased so that the later lookups with
						// FileInfo.Name.ToUpper() match regardless of case. When two value names
						// point to the same file, only the first is kept.
						string strValue = ((string)regKeyFonts.GetValue(aKeyNames[ii])).ToUpper();
						if (!dicFontFileNmToFontName.ContainsKey(strValue)) dicFontFileNmToFontName.Add(strValue, aKeyNames[ii]);
					}
					regKeyFonts.Close();
				}

				// 重複フォント登録をクリア
				deleteDupFontRegistry();

				strFontPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
				// Throwing here jumps to the outer catch, which reports the folder and the count
				// and returns whatever foundFonts holds at that point.
				if (!Directory.Exists(strFontPath)) throw new Exception("directory doesnt exist");

				// レジストリに登録済みのフォントのみを登録
				DirectoryInfo dirinfo = new DirectoryInfo(strFontPath);
				foreach (FileInfo fInfo in dirinfo.GetFiles("*.ttf"))
				{
					// Only files listed in the registry map are parsed; other .ttf files in the
					// folder are ignored.
					if (!dicFontFileNmToFontName.ContainsKey(fInfo.Name.ToUpper()))
					{
						continue;
					}

					// The private collection serves only to read the family name and is disposed
					// after each file.
					using (System.Drawing.Text.PrivateFontCollection pfc = new System.Drawing.Text.PrivateFontCollection())
					{
						try
						{
							pfc.AddFontFile(fInfo.FullName); // フォントファイルを登録
						}
						catch (Exception ex)
						{
							DispExceptionMessage(ex, null, "LoadFontsFromDirectory -> (AddFontFile) FullName=[" + fInfo.FullName + "]", "", true);
							// A file that cannot be loaded is reported and skipped, so one bad
							// .ttf does not stop the scan.
							continue;
						}

						if (pfc.Families[0].Name.Contains("あずきフォント")) System.Diagnostics.Debug.WriteLine("");

						// For a .ttf only the first family of the collection is used.
						AddAllStyleFontNameDic(pfc.Families[0].Name, fInfo.FullName, foundFonts);
					}
				}

				foreach (FileInfo fInfo in dirinfo.GetFiles("*.ttc"))
				{
					if (!dicFontFileNmToFontName.ContainsKey(fInfo.Name.ToUpper()))
					{
						continue;
					}

					using (System.Drawing.Text.PrivateFontCollection pfc = new System.Drawing.Text.PrivateFontCollection())
					{
						try
						{
							pfc.AddFontFile(fInfo.FullName); // フォントファイルを登録
						}
						catch (Exception ex)
						{
							DispExceptionMessage(ex, null, "LoadFontsFromDirectory -> (AddFontFile) FullName=[" + fInfo.FullName + "]", "", true);
						}

						// A collection can hold several families. Each family is processed unless
						// its plain name is already a key of foundFonts.
						foreach (System.Drawing.FontFamily hFml in pfc.Families)
						{
							bool force = false;
							// A family whose name has one specific prefix and comes from one
							// specific bold .ttc file is forced through even when its name is
							// already present. Its faces can then add style keys from that file.
							if (hFml.Name.StartsWith("メイリオ") && fInfo.FullName.Contains("meiryob.ttc")) force = true;
							if (hFml.Name.Contains("TT-JTC神楽N")) System.Diagnostics.Debug.WriteLine("");
							if (force || !foundFonts.ContainsKey(hFml.Name)) AddAllStyleFontNameDic(hFml.Name, fInfo.FullName, foundFonts);
						}
					}
				}
				// This runs only once per control. Besides returning the Japanese list, it also
				// sets fontListEng and adds to dicFontName2ListKey.
				if (fontListJpn == null) fontListJpn = GetJapaneseFontFiles();

				List<string> lstFonts = new List<string>();
				foreach (KeyValuePair<string, string> hFont in foundFonts) lstFonts.Add(hFont.Key);
				XmlSerializer serializer = new XmlSerializer(typeof(List<string>));
				// Only the keys are saved, as an XML List<string> in AppDataDir, encoded as UTF-8
				// with a byte-order mark.
				StreamWriter sw = new StreamWriter(AppDataDir + @"\FontNameListXXX.xml", false, new System.Text.UTF8Encoding(true));
				serializer.Serialize(sw, lstFonts);
				sw.Close();

				// The duplicate lists are filled by AddAllStyleFontNameDic during the scans above.
				// ForceTerminate keeps this block from running twice.
				if (listDuplicateFontNames.Count > 0 && !ForceTerminate)
				{
					//表示したいWebページのURLを指定する
					Process.Start(actSettings.FontDuplicatedURI);

					// デスクトップに重複フォントファイルを削除するBATファイルを生成する
					string strFontsFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
					string strDelFontBat = "";
					string strDesktop = Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
					// The batch file is written to the desktop in Shift_JIS, with one DEL line for
					// each recorded file. Both files of each clashing pair are listed.
					StreamWriter sw2 = new StreamWriter(strDelFontBat = strDesktop + @"\DelFont.BAT", false, System.Text.Encoding.GetEncoding("shift_jis"));
					// The headline names the first clash. The loop then appends one numbered line
					// per entry, for example "(1/2) FontName=[...], FontFileName=[...]".
					string strMessage = string.Format("[{0}]はフォントが重複しています。処理を続行できません。終了します。ＵＲＬを参考にしてください。", listDuplicateFontNames[0]);
					for (int ii = 0; ii < listDuplicateFontNames.Count; ii++)
					{
						strMessage += Environment.NewLine;
						strMessage += string.Format("({0}/{1}) FontName=[{2}], FontFileName=[{3}]", ii + 1, listDuplicateFontNames.Count, listDuplicateFontNames[ii], listDuplicateFontFileNames[ii]);
						sw2.WriteLine(string.Format("DEL \"{0}\"", listDuplicateFontFileNames[ii]));
					}
					sw2.Close();
					strMessage += Environment.NewLine;
					strMessage += string.Format("... [{0}]にＢＡＴファイルを作成しました。", strDelFontBat);

					MessageBox2.ShowOK(strMessage, "フォントの重複", "確認(_O)", System.Windows.MessageBoxImage.Hand, 800);
					// The flag is set before the window closes, so any later
					// AddAllStyleFontNameDic call returns at once.
					ForceTerminate = true;
					GetMyParentWindow().Close();
				}
			}
			catch (Exception ex)
			{
				// Any failure in the scan is reported to the server with the folder and the number
				// of fonts found so far, then shown. The partial map is still returned.
				SendMessageToServer(string.Format("Error: FontsFolder[{0}]\n", strFontPath));
				SendMessageToServer(string.Format("Error: FontCount[{0}]\n", foundFonts.Count()));
				DispExceptionMessage(ex, null, "LoadFontsFromDirectory", "", true);
			} // try

			return foundFonts;
		} // LoadFontsFromDirectory

		/// <summary>
		/// Returns true exactly when the upper-cased file name is a key of the registry map, that
		/// is, when the file is registered, and false otherwise.
		/// </summary>
		private bool IsCantUseFontName(string strFontFileName)
		{
			string name = strFontFileName.ToUpper();
			if (!dicFontFileNmToFontName.ContainsKey(name)) return false;
			else return true;
		} //  IsCantUseFontName


		// フォントファイルファミリー内のすべてのスタイルのフォント名を、Dicに登録
		private void AddAllStyleFontNameDic(string strFamilyName, string strFontFileName, Dictionary<string, string> foundFonts)
		{
			// Once ForceTerminate is set, no more fonts are added.
			if (ForceTerminate) return;
			// These constants come from the sfnt layout. The name ID 2 marks a style (subfamily)
			// record, a name record is 6 two-byte fields, and a table record is 16 bytes.
			const int VAL_MAX = 2;
			const int NAMESIZE = 6;
			const int DELTASIZE = 16;
			// Both flags are declared outside the face loop. Once set, they stay set for the rest
			// of this call, including later faces of a .ttc.
			bool isNotUSE = false;
			bool isDupFontFamily = false;
			bool isGgyoFont = false;
			string strDupFontFamily = "";


			GlyphTypeface gtf = null;
			Stream m = null;
			try
			{
				gtf = new GlyphTypeface(new System.Uri(strFontFileName));
				// The raw stream is what the parsing below uses. It is opened in the fallback
				// branch too, so a GlyphTypeface failure alone does not stop the parse.
				m = new System.IO.FileStream(strFontFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(string.Format("<AddAllStyleFontNameDic> ({0})[{1}] StackTrace ===> ↓ ------------------------------------------", strFamilyName, strFontFileName));
				System.Diagnostics.Debug.WriteLine(ex.StackTrace);
				System.Diagnostics.Debug.WriteLine("↑ -----------------------------------------------------------------------------------");
				try
				{
					m = new System.IO.FileStream(strFontFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				}
				catch (Exception e)
				{
                    System.Diagnostics.Debug.WriteLine(e.StackTrace);
                }
			}

			if (strFamilyName.StartsWith("源柔ゴシック") || strFamilyName.StartsWith("源真ゴシック") || strFamilyName.StartsWith("TT-JTC神楽"))
			{
				// For families with any of three prefixes that have an entry under the name plus
				// "0" in dicName2PdfAdjInfo, the style suffix is dropped. Every face of such a
				// family then registers under the plain family name.
				if (dicName2PdfAdjInfo.ContainsKey(strFamilyName + "0")) isGgyoFont = true;
			}

			byte[] bContents = new byte[4];
			byte[] bWk = new byte[4];
			byte[] bWk2 = new byte[4];

			bool isTTC = false;
			uint ttcnum = 1;

			// A .ttc starts with a tag, a version and a face count, each stored as 4 big-endian
			// bytes. ttcnum becomes that count, while a single font file keeps ttcnum = 1.
			if (strFontFileName.ToUpper().Contains(".TTC"))
			{
				isTTC = true;
				m.Read(bContents, 0, 4);
				byte[] ulongData = new byte[8];
				m.Read(ulongData, 0, 8);
				uint ulongVer = Convert4ByteToUint32(ulongData, 0);
				ttcnum = Convert4ByteToUint32(ulongData, 4);
			}

			for (int ii = 0; ii < ttcnum; ii++)
			{
				// The table records start 12 bytes into an sfnt offset table, so for a single font
				// the first record is at byte 12.
				int dlta = 12;

				if (isTTC)
				{
					m.Seek(12 + ii * 4, System.IO.SeekOrigin.Begin);
					m.Read(bContents, 0, 4);
					// For face ii, the collection header holds a 4-byte offset at 12 + ii*4. For
					// example, a stored offset of 0x20 puts that face's first table record at 0x20
					// + 12 = 44.
					dlta = (int)Convert4ByteToUint32(bContents, 0) + 12;
				}

				// Up to 32 table records are examined, 16 bytes apart, looking for the one tagged
				// "name".
				for (int jj = 0; jj < 32; jj++, dlta += DELTASIZE)
				{
					m.Seek(dlta, System.IO.SeekOrigin.Begin);
					m.Read(bContents, 0, 4);
					if (bContents[0] == 'n' && bContents[1] == 'a' && bContents[2] == 'm' && bContents[3] == 'e') // name
					{
						// Bytes 8 to 11 of the record hold the table's file offset and bytes 12 to
						// 15 hold its length. The whole name table is then read into bContents2.
						m.Seek(dlta + 8, System.IO.SeekOrigin.Begin);
						m.Read(bWk, 0, 4); // offset
						m.Read(bWk2, 0, 4); // size
						uint nOffset = Convert4ByteToUint32(bWk, 0);
						uint nNamesize = Convert4ByteToUint32(bWk2, 0);
						byte[] bContents2 = new byte[nNamesize];

						m.Seek(nOffset, SeekOrigin.Begin);
						m.Read(bContents2, 0, (int)nNamesize);
						// The name table header holds the format, then the record count at byte 2,
						// then the string storage offset at byte 4. The records begin at byte 6.
						uint nVersion = Convert2ByteToUint32(bContents2, 2); // message count
						uint nStorageOfs = Convert2ByteToUint32(bContents2, 4);
						if (isTTC)
						{
							// 優先検索
							bool found = false;
							// Each name record is 12 bytes long. Following the standard layout,
							// the value read at ii2 is the platform ID, the one at ii2+4 is the
							// language ID, and the one at ii2+6 is the name ID.
							for (int kk = 0, ii2 = 6; kk < nVersion; kk++, ii2 += NAMESIZE * 2)
							{
								uint platformID = Convert2ByteToUint32(bContents2, ii2 + 6);
								uint encodingID = Convert2ByteToUint32(bContents2, ii2 + 2);
								uint languageID = Convert2ByteToUint32(bContents2, ii2 + 4);
								uint nameID = Convert2ByteToUint32(bContents2, ii2);
								// Read through that layout, a record matches if it is a Windows
								// Unicode Japanese (1041) family-name record, or a
								// Unicode-platform, encoding 3, language 0 family-name record.
								// Here 1041 comes from bytes 04 11.
								if ((nameID == 3 && encodingID == 1 && languageID == 1041 && platformID == 1) || (nameID == 0 && encodingID == 3 && languageID == 0 && platformID == 1))
								{
									uint nLength2 = Convert2ByteToUint32(bContents2, ii2 + 8);
									uint nOffset2 = Convert2ByteToUint32(bContents2, ii2 + 10);
									char[] cData = new char[nLength2 / 2];
									// The string is UTF-16 big-endian, so each pair of bytes forms
									// one char. For example, 30 A2 gives U+30A2.
									for (int p = 0, q = 0; p < nLength2; p += 2, q++) cData[q] = (char)(bContents2[nStorageOfs + nOffset2 + p] << 8 | bContents2[nStorageOfs + nOffset2 + p + 1]);

									if (strFamilyName == new string(cData))
									{
										found = true;
										break;
									}
								}
							}
							if (!found)
							{
								// If no family-name record in this face equals strFamilyName, the
								// table scan stops and this face contributes nothing. Only the
								// faces of the collection that carry the family passed in are
								// registered.
								break;
							}
						}
						for (int kk = 0, ii2 = 6; kk < nVersion; kk++, ii2 += NAMESIZE * 2)
						{
							uint platformID = Convert2ByteToUint32(bContents2, ii2 + 6);
							// The value at ii2+6 is the record's name ID, so this takes the first
							// style (subfamily) record, whatever its platform.
							if (platformID == VAL_MAX)
							{
								uint nLength2 = Convert2ByteToUint32(bContents2, ii2 + 8);
								uint nOffset2 = Convert2ByteToUint32(bContents2, ii2 + 4);
								uint nID = Convert2ByteToUint32(bContents2, ii2 + 2);
								// The string location is the storage offset plus the record's
								// offset field at ii2+10. The value at ii2+4, named nOffset2 here,
								// is the language field and is not used for addressing.
								uint nStorageOfs2 = Convert2ByteToUint32(bContents2, ii2 + 10);
								char[] cData = new char[nLength2];
								// A leading zero byte is taken to mean UTF-16BE text in the ASCII
								// range, and every second byte is kept. For example, 00 42 00 6F
								// 00 6C 00 64 with length 8 gives "Bold". Otherwise each byte
								// becomes one char.
								if (bContents2[nStorageOfs + nStorageOfs2] == 0x00) // 0x00 で始まる場合は2バイト文字列の下位バイトを取り出す
								{
									cData = new char[nLength2 / 2];
									for (int q = 1, p = 0; p < nLength2 / 2; q += 2, p++) cData[p] = (char)bContents2[nStorageOfs + nStorageOfs2 + q];
								}
								else
								{
									for (int q = 0; q < nLength2; q++) cData[q] = (char)bContents2[nStorageOfs + nStorageOfs2 + q];
								}

								string fontName = new string(cData);
								string fontStyle = " (" + fontName + ")";
								string fontNameOrg = fontName;

								// These plain weights and variants count as the base face. Both
								// the name and the suffix become empty, so for example "Regular"
								// is keyed under the bare family name. "Bold" and "Italic" are not
								// in the list and keep their suffix.
								if (fontStyle == " (Regular)" ||
									fontStyle == " (Black)" ||
									fontStyle == " (Roman)" ||
									fontStyle == " (Light)" ||
									fontStyle == " (Normal)" ||
									fontStyle == " (Compact)" ||
									fontStyle == " (Extra)" ||
									fontStyle == " (Thin)" ||
									fontStyle == " (Medium)" ||
									fontStyle == " (Heavy)" ||
									fontStyle == " (Cursiva)" ||
									fontStyle == " (Negreta)" ||
									fontStyle == " (Lite)" ||
									fontStyle == " (Cursive)" ||
									fontStyle == " (Book)" ||
									fontStyle == " (Engraved)" ||
									fontStyle == " (Proportional)" ||
									fontStyle == " (Semi-Bold)" ||
									fontStyle == " (Extra-Bold)" ||
									fontStyle == " (Extra Black)" ||
									fontStyle == " (Negreta Cursiva)" ||
									fontStyle == " (Ultra Black)") fontStyle = fontName = "";
								else if (fontName.StartsWith("Extra Black "))
								{
									// For example, "Extra Black Italic" becomes "Italic" and the
									// suffix " (Italic)", taking the last word.
									fontName = fontName.Substring(fontName.LastIndexOf(' ') + 1);
									fontStyle = " (" + fontName + ")";
								}
								else if (fontName.StartsWith("Medium ") ||
										fontName.StartsWith("Light ") ||
										fontName.StartsWith("Thin ") ||
										fontName.StartsWith("Heavy ") ||
										fontName.StartsWith("Ultra ") ||
										fontName.StartsWith("Lite ") ||
										fontName.StartsWith("Black ") ||
										fontName.StartsWith("Demi ") ||
										fontName.StartsWith("Extra ") ||
										fontName.StartsWith("Book ") ||
										fontName.StartsWith("Semi-Bold ")) // Tomat Lite とかを正規化する
								{
									// The leading weight word is dropped at the first space. For
									// example, "Light Italic" becomes " (Italic)" and "Semi-Bold
									// Italic" also becomes " (Italic)".
									fontName = fontName.Substring(fontName.IndexOf(' ') + 1);
									fontStyle = " (" + fontName + ")";
								}

								if (isGgyoFont) fontStyle = "";

								string fontFileName = strFontFileName;
								// Collection faces are identified by path plus "#" plus the face
								// index, for example "...\x.ttc#1". This same string is stored as
								// the map value.
								if (isTTC) fontFileName = string.Format("{0}#{1}", strFontFileName, ii);

								if (dicNameToCantBI.ContainsKey(strFamilyName))
								{
									CantBI BI = dicNameToCantBI[strFamilyName];
									// If a family is marked in dicNameToCantBI as lacking bold or
									// italic, a face whose style mentions that variant is not
									// added.
									if (!BI.Bold && fontStyle.Contains("Bold") || !BI.Italic && fontStyle.Contains("Italic")) isNotUSE = true;
								}

								// The key is already taken by a different file path. The earlier
								// file is reopened without its "#n" suffix and compared with this
								// one.
								if (foundFonts.ContainsKey(strFamilyName + fontStyle) && foundFonts[strFamilyName + fontStyle] != fontFileName)
								{
									// 一度登録されているので再度登録にきた
									string myname = foundFonts[strFamilyName + fontStyle];
									if (myname.Contains("#")) myname = myname.Substring(0, myname.IndexOf('#'));
									Stream r = new FileStream(myname, System.IO.FileMode.Open, System.IO.FileAccess.Read);
									// Only files of equal length are compared byte by byte. Files
									// that are identical, or that differ in length, are not
									// recorded as duplicates.
									if (r.Length == m.Length)
									{
										byte[] buffM = new byte[m.Length];
										byte[] buffR = new byte[r.Length];
										m.Seek(0, System.IO.SeekOrigin.Begin);
										m.Read(buffM, 0, (int)m.Length);
										r.Read(buffR, 0, (int)r.Length);
										bool ident = true;
										for (int p = 0; p < (int)m.Length; p++) if (buffM[p] != buffR[p]) ident = false;
										if (!ident)
										{
											isDupFontFamily = true;
											strDupFontFamily = strFamilyName + fontStyle;
											// Both the new file and the earlier one are recorded
											// under the same key. AddToDuplicatedFontFNames
											// ignores a file that is already listed.
											AddToDuplicatedFontFNames(ref listDuplicateFontFileNames, ref listDuplicateFontNames, fontFileName, strDupFontFamily);
											AddToDuplicatedFontFNames(ref listDuplicateFontFileNames, ref listDuplicateFontNames, foundFonts[strFamilyName + fontStyle], strDupFontFamily);
										}
									}
									r.Close();
								}

								// Both the styled key and the plain family key map to the bare
								// file name, with "#n" kept for collections. The first file seen
								// for a key keeps it.
								if (!dicFontName2ListKey.ContainsKey(strFamilyName + fontStyle)) dicFontName2ListKey.Add(strFamilyName + fontStyle, System.IO.Path.GetFileName(fontFileName));
								if (!dicFontName2ListKey.ContainsKey(strFamilyName)) dicFontName2ListKey.Add(strFamilyName, System.IO.Path.GetFileName(fontFileName));

								// A new key is added unless the face was marked unusable. If a
								// normalized base style such as "Regular" finds its plain key
								// taken by another face, it is registered again under its original
								// style, for example "Family (Regular)". That does not happen once
								// a clash has been seen in this call.
								if (!foundFonts.ContainsKey(strFamilyName + fontStyle) && !isNotUSE) foundFonts.Add(strFamilyName + fontStyle, fontFileName);
								else if (foundFonts.ContainsKey(strFamilyName + fontStyle) && fontName == "" && fontNameOrg != "")
								{
									if (!isDupFontFamily)
									{
										fontStyle = " (" + fontNameOrg + ")"; // fontName = "" だと判別できないので " (○○)" と登録し直す
										if (!foundFonts.ContainsKey(strFamilyName + fontStyle)) foundFonts.Add(strFamilyName + fontStyle, fontFileName);
									}
								}
								// Only the first style record is used.
								break;
							}
						}


						// Once the name table has been handled, the scan for this face stops.
						break;
					}
				}

			}
			m.Close();
		} // AddAllStyleFontNameDic

		private void AddToDuplicatedFontFNames(ref List<string> listFileNames, ref List<string> listFontNames, string strFileName, string strFontName)
		{
            // The two lists are parallel. An entry is added to both, or to neither, so index i
            // pairs a file with the font name that first flagged it.
            if (!listFileNames.Contains(strFileName))
            {
                listFileNames.Add(strFileName);
                listFontNames.Add(strFontName);
            }
		} // AddToDuplicatedFontFNames
		/// <summary>
		/// Returns the file in the Fonts folder that shares the name stem before the last '_' and
		/// has the largest hex suffix. If nothing matches, the input is returned.
		/// </summary>
		private string GetNewestDuplicatedFontFileName(string strFileName)
		{
			int lastPos = 0, nVersionNo = 0;
			int largestNumber = -1;
			string strFileNameWk = "";
			string strFilter = "";
			string newestFileName = strFileName;

			// ファイルから"_00"が末尾についたファイル名のものを抜き出す
			if ((lastPos = strFileName.LastIndexOf('_')) > 0) strFileNameWk = strFileName.Substring(0, lastPos);
			else strFileNameWk = strFileName;
			strFileNameWk = System.IO.Path.GetFileName(strFileNameWk);
			// For example, "ABC_01.TTF" gives the stem "ABC" and the filter "ABC*.TTF".
			strFilter = string.Format("{0}*.TTF", strFileNameWk); // ファイル名終わりに_xxが付いたファイルを捜す
			string strFontsFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
			foreach (string fileName in Directory.GetFiles(strFontsFolder, strFilter))
			{
				if ((lastPos = fileName.LastIndexOf('_')) <= 0 || fileName.Length == lastPos + 1)
				{
					continue;
				}
				nVersionNo = 0;
				int lastPos2 = fileName.LastIndexOf('.');
				string strVersionNo = fileName.Substring(lastPos + 1, lastPos2 - lastPos - 1);
				// The suffix is parsed as hex, so "_0A" gives 10 and beats "_09". A suffix that
				// does not parse gives 0, which still beats the starting value of -1.
				int.TryParse(strVersionNo, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out nVersionNo);
				if (largestNumber < nVersionNo)
				{
					largestNumber = nVersionNo;
					newestFileName = fileName;
				}
			} // foreach
			return newestFileName;
		} // GetNewestDuplicatedFontFileName

		private uint Convert2ByteToUint32(byte[] bContents, int offset)
		{
			// Big-endian 16-bit value. For example, bytes 04 11 give 0x0411, which is 1041.
			return (uint)((bContents[offset] << 8) | bContents[offset + 1]);
		} // Convert2ByteToUint32
		private uint Convert4ByteToUint32(byte[] bContents, int offset)
		{
			// Big-endian 32-bit value, as the sfnt and collection headers store it. For example,
			// 00 01 00 00 gives 65536.
			return (uint)((bContents[offset] << 24) | (bContents[offset + 1] << 16) | (bContents[offset + 2] << 8) | (bContents[offset + 3]));
		} // Convert4ByteToUint32

		private SortedList<string, System.Uri> GetJapaneseFontFiles()
		{
			System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();   //ストップウォッチを生成する
			stopWatch.Start();  //計測開始

			// Keys are file names, with "#n" for collection faces, so faces of one .ttc sort
			// together.
			SortedList<string, System.Uri> fontFiles = GetFontFiles();
			SortedList<string, System.Uri> jpnFontFiles = new SortedList<string, System.Uri>();
			// Dividing by 1000 makes the logged figure whole seconds.
			long milliSec = stopWatch.ElapsedMilliseconds / 1000;
			System.Diagnostics.Debug.WriteLine(string.Format("[GetJapaneseFontFiles] (ファイル列挙) 所要時間=[{0}]", milliSec));

			// Every listed font file, not just the Japanese ones, is kept for
			// CreateFontName2ListKeyEN.
			fontListEng = fontFiles;

			foreach (string key in fontFiles.Keys)
			{
				try
				{
					GlyphTypeface glyphTypeface = new GlyphTypeface(fontFiles[key]);
					// Fonts with at least 8284 glyphs are treated as Japanese.
					if (glyphTypeface.GlyphCount >= 8284)
					{
						jpnFontFiles.Add(key, fontFiles[key]);
						string strName = null;
						// The current culture's family name is used if present, otherwise the last
						// entry of FamilyNames.
						if (!glyphTypeface.FamilyNames.ContainsKey(CultureInfo.CurrentCulture))
						{
							strName = glyphTypeface.FamilyNames.ElementAt(glyphTypeface.FamilyNames.Keys.Count - 1).Value;
						}
						else
							strName = glyphTypeface.FamilyNames[CultureInfo.CurrentCulture];

						//フォント名からリストキーへの辞書に格納します
						dicFontName2ListKey.Add(strName, key);
					} // if (glyphTypeface.GlyphCount >= 8284)  純和フォントっぽい。。。
				}
				catch (Exception ex)
				{
					System.Diagnostics.Debug.WriteLine(ex.StackTrace);
				}
			} // foreach

			stopWatch.Stop();  //計測終了
			long milliSec2 = stopWatch.ElapsedMilliseconds / 1000;
			System.Diagnostics.Debug.WriteLine(string.Format("[GetJapaneseFontFiles] 所要時間=[{0}]", milliSec2));

			return jpnFontFiles;
		} // GetJapaneseFontFiles

		public void CreateFontName2ListKeyEN()
		{
			string FILE_NameXML = "FontName2List.xml";
			// The map is built once. Later calls return at once.
			if (dicFontName2ListKeyE.Count > 0) return;
			// The cache is a relative path, so it is resolved against the current directory. When
			// the file exists, it replaces the build below entirely.
			if (File.Exists(FILE_NameXML))
			{
				dicFontName2ListKeyE = XmlDeserialize<string, string>(FILE_NameXML);
			}
			else
			{
				System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();   //ストップウォッチを生成する
				stopWatch.Start();  //計測開始

				// 英語名からフォント名へ変換ネタを作る
				foreach (string key in fontListEng.Keys)
				{
					try
					{
						// fontListEng must already be filled by GetJapaneseFontFiles, or there is
						// nothing to iterate.
						GlyphTypeface glyphTypeface = GetGlyphTypeface(key);
						string strName = null;

						CultureInfo en_US = CultureInfo.GetCultureInfo("en-US");
						CultureInfo ja_JP = CultureInfo.GetCultureInfo("ja-JP");
						// Preference order: Japanese name, then US English, then the current
						// culture, and otherwise the last entry.
						if (glyphTypeface.FamilyNames.ContainsKey(ja_JP))
							strName = glyphTypeface.FamilyNames[ja_JP];
						else if (glyphTypeface.FamilyNames.ContainsKey(en_US))
							strName = glyphTypeface.FamilyNames[en_US];
						else if (!glyphTypeface.FamilyNames.ContainsKey(CultureInfo.CurrentCulture))
						{
							strName = glyphTypeface.FamilyNames.ElementAt(glyphTypeface.FamilyNames.Keys.Count - 1).Value;
						}
						else
							strName = glyphTypeface.FamilyNames[CultureInfo.CurrentCulture];

						// A family name that is already present makes Add throw. The catch only
						// logs it, so the first file for a name wins.
						dicFontName2ListKeyE.Add(strName, key);
					}
					catch (Exception ex)
					{
						System.Diagnostics.Debug.WriteLine(ex.StackTrace);
					}
				} // for
				// The map is saved so that the next run loads it instead of opening every font.
				XmlSerialize(FILE_NameXML, dicFontName2ListKeyE);
				stopWatch.Stop();  //計測終了
				long milliSec = stopWatch.ElapsedMilliseconds / 1000;
				System.Diagnostics.Debug.WriteLine(string.Format("[CreateFontName2ListKeyEN] 所要時間=[{0}]", milliSec));
			} // if
		} //  CreateFontName2ListKeyEN
		private SortedList<string, System.Uri> GetFontFiles()
		{
			// フォントフォルダ内のフォントファイルを列挙する
			SortedList<string, Uri> fonts = new SortedList<string, Uri>();
			string strFontFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
			foreach (string filename in System.IO.Directory.GetFiles(strFontFolder, "*.ttf"))
			{
				// Unlike .otf and .ttc files, .ttf files must pass CanUseFontByCheckFont.
				if (!CanUseFontByCheckFont(filename))
				{
					continue;
				}
				fonts.Add(System.IO.Path.GetFileName(filename), new Uri(filename));
			}
			foreach (string filename in System.IO.Directory.GetFiles(strFontFolder, "*.otf"))
			{
				fonts.Add(System.IO.Path.GetFileName(filename), new Uri(filename));
			}
			foreach (string filename in System.IO.Directory.GetFiles(strFontFolder, "*.ttc"))
			{
				using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
				{
					// Each face of a collection becomes its own entry. The key is "name.ttc#n",
					// and the URI carries "#n" as its fragment, which GlyphTypeface uses to pick
					// the face.
					for (int fn = 0; fn < WaterTrans.TypeLoader.TypefaceInfo.GetCollectionCount(stream); fn++)
					{
						string name = filename + "#" + fn.ToString();

						Uri filenameFn = new UriBuilder("file", string.Empty, -1, filename, "#" + fn.ToString()).Uri;

						fonts.Add(System.IO.Path.GetFileName(name), filenameFn);
					}
				}
			}
			return fonts;
		} // GetFontFiles

		/// <summary>
		/// XmlSerializer cannot handle Dictionary, so pairs travel as a List of KeyAndValue.
		/// </summary>
		public static List<KeyAndValue<TKey, TValue>> ConvertDictionaryToList<TKey, TValue>(Dictionary<TKey, TValue> dic)
		{
			List<KeyAndValue<TKey, TValue>> result = new List<KeyAndValue<TKey, TValue>>();
			foreach (KeyValuePair<TKey, TValue> pair in dic)
			{
				result.Add(new KeyAndValue<TKey, TValue>(pair));
			}
			return result;
		} // ConvertDictionaryToList

		public static Dictionary<TKey, TValue> ConvertListToDictionary<TKey, TValue>(List<KeyAndValue<TKey, TValue>> lst)
		{
			Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>();
			foreach (KeyAndValue<TKey, TValue> part in lst)
			{
				// Add throws if the list holds the same key twice.
				result.Add(part.Key, part.Value);
			}
			return result;
		} // ConvertListToDictionary

		public static void XmlSerialize<TKey, TValue>(string fileName, Dictionary<TKey, TValue> dic)
		{
			List<KeyAndValue<TKey, TValue>> lst = ConvertDictionaryToList(dic);
			XmlSerializer serializer = new XmlSerializer(typeof(List<KeyAndValue<TKey, TValue>>));
			// Written as UTF-8 without a byte-order mark, matching the reader in XmlDeserialize.
			StreamWriter sw = new StreamWriter(fileName, false, new System.Text.UTF8Encoding(false));
			serializer.Serialize(sw, lst);
			sw.Close();
		} // XmlSerialize

		public static Dictionary<TKey, TValue> XmlDeserialize<TKey, TValue>(string fileName)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(List<KeyAndValue<TKey, TValue>>));
			StreamReader sr = new StreamReader(fileName, new System.Text.UTF8Encoding(false));
			List<KeyAndValue<TKey, TValue>> lst2 = (List<KeyAndValue<TKey, TValue>>)serializer.Deserialize(sr);
			sr.Close();
			return ConvertListToDictionary(lst2);
		} // XmlDeserialize



		private void FontColor_SelectedColorChanged(System.Windows.Media.Color obj)
		{
			try
			{
				// ここから・・・テキスト属性を設定する
				SetCmykValueToTooltip(FontColor.ColorButton, FontColor.GetSelectedCmykColor());

				// The tooltip is updated before this guard, so it follows the picker even when the
				// selected text must not change.
				if (CantUpdAttr2SelectText) return;

				byte[] bData = null;
				FontColor.GetSelectedCmykColor(ref bData);
				// The CMYK bytes become text such as "0,100,100,0", which is stored on the picker
				// and applied to the text area.
				string strCmyk = GetCmykBytesToString(bData);
				FontColor.SetSelectedCmyk(strCmyk);
				SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_COLOR, strCmyk);

			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "FontColor_SelectedColorChanged", "");
			}

		} //FontColor_SelectedColorChanged


		/// <summary>
		/// CMYKのバイト配列をカンマ区切りの文字列に変換する
		/// </summary>
		private string GetCmykBytesToString(byte[] cmyk)
		{
			// Needs at least four bytes, in C, M, Y, K order.
			return string.Format("{0},{1},{2},{3}", cmyk[0], cmyk[1], cmyk[2], cmyk[3]);
		} //  GetCmykBytesToString

		/// <summary>
		/// テキストスタイル[太字]選択のイベントハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolbarTextBold_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// While the flag is set, the button's state changes but the text is left alone.
				if (CantUpdAttr2SelectText)
				{
					return;
				}
				// IsChecked is a nullable bool, so a null from a three-state button is passed on
				// as is.
				SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_BOLD, ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked);
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "ToolbarTextBold_Click", "");
			}

		} // ToolbarTextBold_Click
		/// <summary>
		/// テキストスタイル[斜体]選択のイベントハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolbarTextItalic_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (CantUpdAttr2SelectText)
				{
					return;
				}
				SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_ITALIC, ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked);
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "ToolbarTextItalic_Click", "");
			}

		} // ToolbarTextItalic_Click
		/// <summary>
		/// テキストスタイル[下線]選択のイベントハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolbarTextUnderline_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (CantUpdAttr2SelectText)
				{
					return;
				}
				SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_UNDERLINE, ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked);
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "ToolbarTextUnderline_Click", "");
			}
		} // ToolbarTextUnderline_Click
		/// <summary>
		/// テキストスタイル[縁取り]選択のイベントハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolbarTextOutline_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (CantUpdAttr2SelectText)
				{
					return;
				}
				SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_OUTLINE, ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked);
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "ToolbarTextOutline_Click", "");
			}
		} // ToolbarTextOutline_Click

		/// <summary>
		/// 詳細設定をするか否かを制御する。
		/// キー入力禁止を制御することで詳細設定の表示有無を制御する。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void PresetKeyInCHK_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (PresetKeyInCHK.IsChecked == true)
				{
					// A selected index of 0 means no preset, since presets are stored from index 1
					// onward, hence the offset of -1 below. Without a preset, the box is unchecked
					// again.
					if (GetPresetSelectIndex() <= 0)
					{
						PresetKeyInCHK.IsChecked = false;
						return;
					}
					List<TextArea.Attr> attrs = TextAttrPresets[GetPresetSelectIndex() - 1];
					// An empty preset unchecks the box and makes sure the first style group is
					// visible.
					if (attrs.Count == 0)
					{
						PresetKeyInCHK.IsChecked = false;
						if (ToolbarGroup_TextStyle.Visibility != Visibility.Visible)
							ToolbarGroup_TextStyle.Visibility = Visibility.Visible;
						return;
					}

					SetPresetTextAttrListToScreen(attrs);
					// Once a preset is applied, all six manual style groups are hidden.
					ToolbarGroup_TextStyle.Visibility = ToolbarGroup_TextStyle2.Visibility = ToolbarGroup_TextStyle3.Visibility = ToolbarGroup_TextStyle4.Visibility = ToolbarGroup_TextStyle5.Visibility = ToolbarGroup_TextStyle6.Visibility = Visibility.Collapsed;
				} // if (PresetKeyInCHK.IsChecked == true)
				else
				{
					// テキストスタイルの初期状態に戻しておく
					if (ToolbarGroup_TextStyle.Visibility != Visibility.Visible)
						ToolbarGroup_TextStyle.Visibility = ToolbarGroup_TextStyle2.Visibility = ToolbarGroup_TextStyle3.Visibility = ToolbarGroup_TextStyle4.Visibility = ToolbarGroup_TextStyle5.Visibility = ToolbarGroup_TextStyle6.Visibility = Visibility.Visible;
					return;
				}
			}
			catch (Exception ex)
			{
				DispExceptionMessage(ex, null, "PresetKeyInCHK_Click", "");
			}

		} // PresetKeyInCHK_Click

		private System.Drawing.FontFamily GetDrawingFontByName(string FontName)
		{
			System.Drawing.FontFamily hFmlyRtn = null;
			// An exact, case-sensitive match is needed. With several matches, the last one is
			// returned, and null if there is none.
			for (int ii = 0; ii < ifcFamilies.Length; ii++) if (ifcFamilies[ii].Name == FontName) hFmlyRtn = ifcFamilies[ii];
			return hFmlyRtn;
		} // GetDrawingFontByName
	}
} // namespace
#endregion
