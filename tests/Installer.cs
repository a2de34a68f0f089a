/*
 * Runs the real Setup.exe entry point inside the test process, with its per-user data folder
 * pointed at a fresh temporary directory. Ledger.Run answers each dialog Setup opens, in order,
 * and records the message texts. The checks then read the copied program and the shortcut file
 * that Setup leaves in that directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>Setup.exe's own Main, its questions answered as a user would.</summary>
public class Installer
{
    /// <summary>
    /// Main is found as a private static method and later invoked with no argument array, so it
    /// must take no parameters; its return value is read as the exit code.
    /// </summary>
    static readonly MethodInfo Main = Assembly.LoadFrom(Path.Combine(Ledger.Base, "Setup.exe")).GetType("Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>Runs Setup with LocalApplicationData (XDG_DATA_HOME under Mono) pointed at data.</summary>
    static int Install(Ledger l, string data, params Action<Form>[] answers)
    {
        string was = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); int code = -1;
        // The previous value is put back in the finally block, so a failing install cannot leave
        // later tests writing into this temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { l.Run(() => code = (int)Main.Invoke(null, null), answers); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", was); }
        return code;
    }

    [Fact]
    public void YesInstallsOverAnOlderCopy()
    {
        using (var l = new Ledger())
        {
            string data = Ledger.NewDir(), root = Path.Combine(data, "XuongSo", "App-RC1"), exe = Path.Combine(root, "Xuong-So.exe");
            // Seeding the install folder with a placeholder lets the byte comparison below prove
            // the old copy was overwritten.
            Directory.CreateDirectory(root); File.WriteAllText(exe, "old");
            Assert.Equal(0, Install(l, data, Ledger.Press("Yes"), Ledger.Press("OK")));
            // Messages[0] is the Yes/No question, so index 1 is the completion notice.
            Assert.Equal("Đã cài. Mở Start Menu, tìm Xưởng Sổ RC1.", l.Messages[1]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Ledger.Base, "Xuong-So.exe")), File.ReadAllBytes(exe));
            // Off Windows, the shortcut stub saves the target path as the file's first line.
            Assert.Equal(exe, File.ReadAllLines(Path.Combine(data, "applications", "Xưởng Sổ RC1.lnk"))[0]);
        }
    }

    [Fact]
    public void NoInstallsNothing()
    {
        using (var l = new Ledger())
        {
            string data = Ledger.NewDir();
            // Answering No must leave the data folder uncreated.
            Assert.Equal(0, Install(l, data, Ledger.Press("No"))); Assert.False(Directory.Exists(data));
        }
    }
}
