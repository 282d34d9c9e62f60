/*
 * Holds a set of settings as public fields with no methods, validation or range checks, so any
 * code can read or overwrite each value directly.
 */
using System.Collections.Generic;
using System.Windows;

namespace fit.BookDesigner
{
    public class EnvSetting
    {
        //int値
		public int IllustThumbSize;
        public int ImageThumbSize;
        public int IllustScalingMode;
        public int ImageScalingMode;
        //値doubleだが内部でmmに変換する値
        public double GuideSnapDistMM;
        public double GuideSnapDistMM2;

        public double AttAreaTop;
        public double AttAreaOuter;
        public double AttAreaCenter;
        public double AttAreaBottom;

        public bool ArrowMoveForArrow;
        public double ArrowMoveUnit;


        public double SubScriptSize;
        public double SubScriptPos;
        public double SuperScriptSize;
        public double SuperScriptPos;

        public bool ConvertToDoubleMute;
        public bool TextDebugMode;
        public bool AutoHNumHinV;
        public bool AutoZoomTextBox;

       
        /// <summary>
        /// Every string field here starts as null until it is assigned, so readers must handle a
        /// missing value.
        /// </summary>
        public string UploadURI;
        public string UploadUserName;
        public string UploadPasswd;
        public string OrderLastEMail;
        public string OrderLastCompany;
        public string OrderLastName;
        public string DataCreateRemark;
        public string UploadHelpURI;
        public string MailSendURI;
        public bool NextNevertDispTAareaOver;
        public bool NextNeverDispOrderRemark;
        //１行左寄せで割り付け数が複数行になるものの段落最後の行のスペースのパーセンテージ
        public List<int> SpacePercentages;
        //左寄せ4行の段落で割付４行で、最終行禁則をかける時の変更ページングの増加の許容量
        public double BracketJustify4LineBE;

        public int SaveWarningTimeSpan;

        public int PaperSizeRatio;

        public int TemplateImageResol;
        public string TemplateImageExt;

        //テンプレ編集時の警告を出さない。
        public bool NextNevertDispTempEditWarning;
        /// <summary>
        /// This is the only field with an initializer; every other field starts at its type's
        /// default of 0, false or null.
        /// </summary>
        public double DockLeftWidth = 300;
    }
}
