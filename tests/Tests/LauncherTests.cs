using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    // PDFController32's job: print the book through BookEditor, then restart the editor where it was.
    // A small recorder exe stands in for BookEditor.exe (WPF does not run here) and writes the
    // arguments that reached it, each in brackets, one call a line.
    public class LauncherTests
    {
        static readonly string Built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "003_PDFController32", "bin", "Debug", "net48"));

        static string[] RunLauncher(int expected, params string[] args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "launcher" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(Built)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            string src = Path.Combine(dir, "rec.cs");
            File.WriteAllText(src, "class R{static void Main(string[] a){System.IO.File.AppendAllText(\"calls.txt\"," +
                "\"[\"+string.Join(\"][\",a)+\"]\\n\");}}");
            Run("mcs", "-out:BookEditor.exe rec.cs", dir);
            Run("mono", "PDFController32.exe " + string.Join(" ", args), dir);
            // the restart is not waited for by the launcher
            string calls = Path.Combine(dir, "calls.txt");
            for (int i = 0; i < 100 && expected > File.ReadAllLines(calls).Length; i++) System.Threading.Thread.Sleep(100);
            System.Threading.Thread.Sleep(300);
            return File.ReadAllLines(calls);
        }

        static void Run(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false };
            using (var p = Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        }

        [Fact]
        public void PrintsThenRestartsTheEditorAtThePage()
        {
            var calls = RunLauncher(2, "'/Book=\"book1.xbml\"'", "/CurPageIdx=3", "/ZoomRatio=1.5", "/Window=10,20,800,600", "/Manager", "/ForOrder");
            Assert.Equal(new[] { "[/Print][/ForOrder][/mgr:MANAGER_KEY][book1.xbml]",
                                 "[/ReStart][/CurPageIdx=3][/ZoomRatio=1.5][/Window=10,20,800,600][book1.xbml]" }, calls);
        }

        [Fact]
        public void StopsAfterPrintingWithReStartFalse()
        {
            var calls = RunLauncher(1, "'/Book=\"book1.xbml\"'", "/ReStart=false");
            Assert.Equal(new[] { "[/Print][book1.xbml]" }, calls);
        }
    }
}
