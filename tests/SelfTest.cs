/*
 * Starts the built Xuong-So.exe under mono as a separate process, with --self-test and an existing
 * empty folder. It waits for the process to exit with code 0, then checks that folder for a result
 * line starting with PASS, each exported quote format and the data store.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

public class SelfTest
{
    // The built exe run as a user runs it, with --self-test and an existing folder.
    [Fact]
    public void SelfTestWritesPassAndQuoteFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); Directory.CreateDirectory(dir);
        string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Xuong-So.exe");
        // The paths are quoted so that spaces survive, and UseShellExecute is false so that mono
        // starts directly.
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --self-test \"" + dir + "\"") { UseShellExecute = false });
        // The wait is capped at 120000 ms (two minutes); reading ExitCode from a process still
        // running would throw.
        Assert.True(p.WaitForExit(120000));
        Assert.Equal(0, p.ExitCode);
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(dir, "result.txt")));
        Assert.StartsWith("%PDF-1.4", File.ReadAllText(Path.Combine(dir, "mon-gross.pdf")));
        // XLSX and DOCX are zip packages, so the presence of their main part shows a usable file.
        using (var z = ZipFile.OpenRead(Path.Combine(dir, "don-net.xlsx"))) Assert.NotNull(z.GetEntry("xl/worksheets/sheet1.xml"));
        using (var z = ZipFile.OpenRead(Path.Combine(dir, "mon-net.docx"))) Assert.NotNull(z.GetEntry("word/document.xml"));
        Assert.Contains("Khách mẫu", File.ReadAllText(Path.Combine(dir, "don-gross.csv")));
        Assert.True(File.Exists(Path.Combine(dir, "data", "xuong-so.xml")));
    }
}
