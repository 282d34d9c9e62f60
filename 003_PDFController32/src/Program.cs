/*
 * Launches BookEditor.exe once in print mode and then, unless told not to, starts it again as a
 * viewer restored to a given page, zoom and window. Main hides its own console and splits the raw
 * command line with separateParam. It maps the recognised switches onto local settings and waits
 * briefly for any running BookEditor to exit. It then runs the print step and the viewer step, in
 * that order. separateParam gives Main a token list in which a quoted file name follows its
 * "/Book=" switch as a separate entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PDFController32
{
    class Program
    {
        private const int SW_HIDE = 0; 
        private const int SW_SHOW = 5;
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
                                       
        static void Main(string[] args)
        {
            // Commandline外して、BookEditor@PDFController32を起動する
            String strCommandLine = Environment.CommandLine;
            String strFileName = "";
            // The raw command line keeps the quotes that separateParam needs to split out the file
            // name, which the args array would not contain.
            var paramArr = separateParam(strCommandLine);
            int idx = 0;
            double zoomRatio = 1;
            // These defaults stand when a switch is missing; for example, without /Window= the
            // restarted viewer gets 0,0,100,100.
            double wx = 0, wy = 0, ww = 100, wh = 100;
            bool reStart = true; //初期値true
            bool form2Mgr = false;
            bool forOrder = false;

            //consoleを消す
            IntPtr hWnd = GetConsoleWindow();
            ShowWindow(hWnd, SW_HIDE);
            
            for (int i = 0; i < paramArr.Length; i++)
            {
                // This matches only a quoted file name: separateParam then emits "/Book=" alone
                // and the name as the next entry, which ++i consumes, while an unquoted
                // /Book=a.pdf stays one token and is ignored.
                if(paramArr[i]=="/Book=")
                {
                    // ファイル名取得
                    strFileName = paramArr[++i];
                }
                else if(paramArr[i]=="/Manager")
                {
                    form2Mgr = true;
                }
                else if(paramArr[i]=="/ForOrder")
                {
                    forOrder = true;
                }
                else if(paramArr[i].StartsWith("/CurPageIdx="))
                {
                    idx = int.Parse(paramArr[i].Substring("/CurPageIdx=".Length));
                }
                else if(paramArr[i].StartsWith("/ZoomRatio="))
                {
                    zoomRatio = double.Parse(paramArr[i].Substring("/ZoomRatio=".Length));
                }
                else if(paramArr[i].StartsWith("/ReStart="))
                {
                    reStart = bool.Parse(paramArr[i].Substring("/ReStart=".Length));
                }
                else if (paramArr[i].StartsWith("/Window="))
                {
                    // Expects x,y,width,height in that order; fewer than four comma-separated
                    // parts throws.
                    String[] windowArr = paramArr[i].Substring("/Window=".Length).Split(',');
                    wx = double.Parse(windowArr[0]);
                    wy = double.Parse(windowArr[1]);
                    ww = double.Parse(windowArr[2]);
                    wh = double.Parse(windowArr[3]);
                }
            }

            Process[] prcsArr = Process.GetProcessesByName("BookEditor");
            // GetProcessesByName returns an empty array when nothing matches, so the vshost name
            // is tried only when no BookEditor process is found.
            if (prcsArr == null || prcsArr.Length == 0) prcsArr = Process.GetProcessesByName("BookEditor.vshost");

            // すでに起動したBookEditorが残っていたら終了を待つ
            foreach (Process p in prcsArr)
            {
                // Each wait is capped at 3 seconds, and the launcher carries on even if a process
                // is still running.
                p.WaitForExit(3000); // 3秒待つ
            }

            Process prsPrint = new Process();
            prsPrint.StartInfo.FileName = "BookEditor.exe";
            // The file name is re-quoted so a path with spaces reaches BookEditor as one argument.
            prsPrint.StartInfo.Arguments = "/Print " + (forOrder ? " /ForOrder ": " ") + (form2Mgr ? "/mgr:MANAGER_KEY " : "") + "\"" + strFileName + "\"";
            prsPrint.Start();
            // Blocking here makes the viewer restart below begin only after the print run has
            // exited.
            prsPrint.WaitForExit();
            
            // ビューワをもう１つ立ち上げる
            if(!reStart)return;

            prsPrint = null;
            prsPrint = new Process();
            prsPrint.StartInfo.FileName = "BookEditor.exe";
            // Passes the page, zoom and window this launcher received on to the new viewer; this
            // process does not wait for it and ends after Start.
            prsPrint.StartInfo.Arguments = String.Format("/ReStart /CurPageIdx={0} /ZoomRatio={1} /Window={2},{3},{4},{5} \"{6}\"",
                                                            new object[] { idx, zoomRatio, wx, wy, ww, wh, strFileName });
            prsPrint.Start();
        }

        /// <summary>
        /// Splits on spaces, except that a value written as ="..." is cut out whole, so a quoted
        /// path with spaces becomes one entry.
        /// </summary>
        private static String[] separateParam(String strLine)
        {
            var parts = new List<String>();
            var part = new StringBuilder();
            bool fileFlg = false;

            for (int i = 0; i < strLine.Length; i++)
            {
                if (!fileFlg) //ファイル名以外
                {
                    // Everything before the first '/', such as the executable path, is skipped;
                    // i-- makes the loop revisit that '/' so it starts the first token.
                    if (strLine[i] == '/') // 多分次のコマンド
                    {
                        fileFlg = true;//次はきっとファイル名
                        i--;
                    }
                    continue;
                }
                else //ファイル名
                {
                    // Trace for /Book="C:\a b.pdf" /CurPageIdx=3: "/Book=" is stored, "C:\a b.pdf"
                    // becomes the next entry, and i lands past the closing quote and its following
                    // space.
                    if (strLine[i] == '=' && strLine[i + 1] == '"') //ファイル名を囲う"の場合
                    {
                        //"がファイル名のの中に入っているかも知れないので、取り合えず、取得
                        part.Append(strLine[i]);
                        parts.Add(part.ToString());
                        //次の"をさがす
                        int j;
                        for (j = i+2; j < strLine.Length; j++)
                        {
                            if (strLine[j] == '"') break;
                        }
                        // With no closing quote, j reaches the end and the rest of the line is
                        // taken.
                        parts.Add(strLine.Substring(i + 2, j - (i + 2))); //"で囲まれていない場合もあるし
                        //Indexの設定
                        i = j + 1;
                        //初期化
                        part.Clear();
                        continue;
                    }
                }
                //以下 共通処理
                if (strLine[i] == ' ')
                {
                    // Consecutive spaces add empty entries, which match none of Main's switch
                    // checks.
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                    part.Append(strLine[i]);

            }

            // Flushes the last token, since the line need not end in a space.
            if (part.Length > 0) parts.Add(part.ToString());
            
            return parts.ToArray();
        }
    }
}
