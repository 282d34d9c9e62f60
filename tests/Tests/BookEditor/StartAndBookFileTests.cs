using Xunit;

namespace Tests
{
    // Opening and saving a book: the texts the open and save dialogs (ToolbarBD.OpenAndSave) take from the
    // editor's resources, found under the name Properties.Resources asks for.
    public class StartAndBookFileTests
    {
        [Fact]
        public void OpenAndSaveDialogsFindTheirTexts()
        {
            Assert.EndsWith("|*.xbml", fit.BookDesigner.Properties.Resources.DLG_Filter_BookOpen);
            Assert.NotNull(fit.BookDesigner.Properties.Resources.DLG_Title_BookSave);
            Assert.Contains("x.xml", string.Format(fit.BookDesigner.Properties.Resources.STR_Confirm_TempFileReplace, "x.xml"));
        }
    }
}
