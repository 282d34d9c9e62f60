/*
 * Turns the process command line into switches, copies the chosen values onto one of four
 * converter objects and runs that converter, then kills every process named BackIllustMake (or, if
 * none, BackIllustMake.vshost). separateParam splits the raw command line into tokens, and
 * Application_Startup matches each token. A quoted value after a switch ending in '=' arrives as a
 * separate token, which the matching case reads with cmdline[++i]. Only one converter runs, chosen
 * by testing the flags in the order illust, mono, RGB-to-CMYK, and otherwise the bitmap path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Diagnostics;

namespace BackIllustMake
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Environment.CommandLine also contains the executable path, which separateParam drops
            // because it discards everything before the first '/'.
            string strLine = Environment.CommandLine;
            string strColor = "";
            string strFileName = "";
            string strParamFile = "";
            string strImageFile = "";
            string strGrayFile = "";
            string strIccProfile = "";
            // These defaults stay in place when a switch is absent; the -1 resize values are
            // handed to the converters unchanged.
            int Resol = 300;
            int JpegQualityLevel = 0;
            int Monochrome = 0;
            int RotationAngle = 0;
            double ReSizeX = -1;
            double ReSizeY = -1;
            bool forIllust = false;
            bool forRgbtoCMYK = false;
            bool forMonomro = false;
            bool UseDecrypt = false;

            String[] cmdline = this.separateParam(strLine);
            for (int i = 0; i < cmdline.Length; i++)
            {
                // Matching ignores case, but the exact cases such as "/FILE=" match only when the
                // value was quoted, because separateParam splits /FILE="x" into "/FILE=" and "x";
                // an unquoted /FILE=x stays one token and matches nothing here.
                switch (cmdline[i].ToUpper())
                {
                    case "/ILLUST":
                        forIllust = true;
                        break;
                    case "/DECRYPT":
                        UseDecrypt = true;
                        break;
                    case "/RGBTOCMYK":
                        forRgbtoCMYK = true;
                        break;
                    case "/FILE=":
                        // Consumes the next token as the value; if "/FILE=" is the last token, ++i
                        // indexes past the array and throws.
                        strFileName = cmdline[++i];
                        break;
                    case "/IMAGE=":
                        strImageFile = cmdline[++i];
                        break;
                    case "/GRAY=":
                        strGrayFile = cmdline[++i];
                        break;
                    case "/PARAM=":
                        strParamFile = cmdline[++i];
                        break;
                    case "/ICC=":
                        strIccProfile = cmdline[++i];
                        break;
                    default:
                        // Inline switches carry their value in the same token, and the substring
                        // start equals the prefix length, e.g. "/RESIZEX=1.5" with Substring(9)
                        // gives "1.5"; a quoted /COLOR= value would leave strColor empty.
                        if (cmdline[i].ToUpper().StartsWith("/COLOR="))
                        {
                            strColor = cmdline[i].Substring(7);
                            break;
                        }
                        // int.Parse and double.Parse throw on non-numeric text, and the exception
                        // leaves this startup handler.
                        if (cmdline[i].ToUpper().StartsWith("/RESOL="))
                            Resol = int.Parse(cmdline[i].Substring(7));
                        else if (cmdline[i].ToUpper().StartsWith("/RESIZEX="))
                            ReSizeX = double.Parse(cmdline[i].Substring(9));
                        else if (cmdline[i].ToUpper().StartsWith("/RESIZEY="))
                            ReSizeY = double.Parse(cmdline[i].Substring(9));
                        else if (cmdline[i].ToUpper().StartsWith("/MONOCHROME="))
                            Monochrome = int.Parse(cmdline[i].Substring(12));
                        else if (cmdline[i].ToUpper().StartsWith("/MONO="))
                        {
                            // /MONO= both sets the level and selects the monochrome path, whereas
                            // /MONOCHROME= only sets the level passed to the bitmap path.
                            Monochrome = int.Parse(cmdline[i].Substring(6));
                            forMonomro = true;
                        }
                        else if (cmdline[i].ToUpper().StartsWith("/ROTATION="))
                            RotationAngle = int.Parse(cmdline[i].Substring(10));
                        else if (cmdline[i].ToUpper().StartsWith("/JPEGQUALITYLEVEL="))
                            JpegQualityLevel = int.Parse(cmdline[i].Substring(18));
                        break;
                }
            }




            // Illust takes priority even when /MONO= or /RGBTOCMYK were also given.
            if (forIllust)
            {
                //for illust
                MakeIllustImage makeMatImage = new MakeIllustImage();
                makeMatImage.ForIllust = forIllust;
                makeMatImage.strImageFileName = strFileName;
                makeMatImage.strChangeColor = strColor;
                makeMatImage.strImageFile = strImageFile;
                makeMatImage.strGrayFile = strGrayFile;
                makeMatImage.strParamFile = strParamFile;
                makeMatImage.UseDecrypt = UseDecrypt;
                // initialize runs before ConvertImage on the same object.
                makeMatImage.initialize();
                makeMatImage.ConvertImage();
            }
            else if (forMonomro)
            {
                //for Monochrome
                ToMonochrome makeMonoImage = new ToMonochrome();
                makeMonoImage.strImageFile = strImageFile;
                makeMonoImage.ReSizeX = ReSizeX;
                makeMonoImage.ReSizeY = ReSizeY;
                makeMonoImage.strFileName = strFileName;
                makeMonoImage.MonoIndex = Monochrome;
                makeMonoImage.RotateAngle = RotationAngle;
                makeMonoImage.ConvertToMonochrome();

            }
            else if (forRgbtoCMYK)
            {
                //for RgbToCMYK
                ConvertRgbToCmyk makeCMYKImage = new ConvertRgbToCmyk();
                makeCMYKImage.ReSizeX = ReSizeX;
                makeCMYKImage.ReSizeY = ReSizeY;
                makeCMYKImage.strFileName = strFileName;
                makeCMYKImage.strImageFile = strImageFile;
                makeCMYKImage.strParamFile = strParamFile;
                makeCMYKImage.IccFileName = strIccProfile;
                makeCMYKImage.Resol = Resol;
                makeCMYKImage.JpegQualityLevel = JpegQualityLevel;
                makeCMYKImage.DoRgbToCmyk();
            }
            else
            {
                //for eps
                MakeBitmapImage makeImage = new MakeBitmapImage();
                makeImage.strFileName = strFileName;
                makeImage.strImageFile = strImageFile;
                makeImage.strParamFile = strParamFile;
                makeImage.Resol = Resol;
                makeImage.ReSizeX = ReSizeX;
                makeImage.ReSizeY = ReSizeY;
                makeImage.Monochrome = Monochrome;
                makeImage.RotationAngle = RotationAngle;
                makeImage.ConvertImage();
            }

            //kill
            Process[] myProcess = Process.GetProcessesByName("BackIllustMake");
            // Falls back to the name the process has when run under the Visual Studio hosting
            // process.
            if (myProcess == null || myProcess.Length == 0)
            {
                myProcess = Process.GetProcessesByName("BackIllustMake.vshost");
            }
            foreach (Process p in myProcess)
            {
                // The list includes the current process, so this ends the application, and any
                // other running instance with the same name is ended too.
                p.Kill();
            }
        }

        /// <summary>
        /// コマンドラインパラメータを分解する
        /// </summary>
        /// <param name="strLine">コマンドラインパラメータ全体</param>
        /// <returns>分解したパラメータリスト</returns>
        private String[] separateParam(String strLine)
        {
            // Scans character by character, building one token in param_buffer and moving it to
            // params_list at each separator.
            List<String> params_list = new List<String>();
            StringBuilder param_buffer = new StringBuilder();
            Boolean bln_eps = false;  //コマンドライン引数は/で開始する
            for (int i = 0; i < strLine.Length; i++)
            {
                // Characters before the first '/' are skipped; on finding it, i-- makes the loop
                // revisit the '/' in the collecting state so it becomes the first character of the
                // token.
                if (!bln_eps)
                {
                    if (strLine[i] == '/')
                    {
                        bln_eps = true;
                        i--;
                    }
                }
                else if (strLine[i] == '=' && i + 1 < strLine.Length && strLine[i + 1] == '"')
                {
                    // Keeps '=' on the switch token, e.g. /PARAM="a b.txt" yields "/PARAM=" and "a
                    // b.txt", with spaces inside the quotes preserved.
                    param_buffer.Append(strLine[i]);
                    params_list.Add(param_buffer.ToString());
                    int wk_index;
                    // Finds the closing quote; if there is none, wk_index stops at the string
                    // length and the rest of the line becomes the value.
                    for (wk_index = i + 2; wk_index < strLine.Length; wk_index++)
                    {
                        if (strLine[wk_index] == '"') break;
                    }
                    params_list.Add(strLine.Substring(i + 2, wk_index - (i + 2)));
                    // Together with the loop's i++, scanning resumes two characters after the
                    // closing quote, so the separating space is skipped.
                    i = wk_index + 1;
                    
                    param_buffer.Clear();
                }
                else if (strLine[i] == ' ')
                {
                    // Each space ends a token, so consecutive spaces add empty strings, which
                    // match no case in the switch.
                    params_list.Add(param_buffer.ToString());
                    param_buffer.Clear();
                }
                else
                {
                    param_buffer.Append(strLine[i]);
                    continue;
                }
            }
            // The last token has no trailing space to flush it.
            if (param_buffer.Length > 0) params_list.Add(param_buffer.ToString());

            return params_list.ToArray();
        }
    }
}
