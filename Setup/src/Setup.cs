/*
 * Asks the user to confirm, then writes an embedded resource to a temporary file under local
 * application data and swaps it in as the executable. It then adds a Start Menu shortcut via
 * WScript.Shell and returns 0 unless an exception occurs, which shows its message and returns 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal class Setup
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        var result = MessageBox.Show(
            "Cài Xưởng Sổ Desktop cho tài khoản Windows hiện tại? Bộ cài không cần tài khoản quản trị và không thay đổi dữ liệu Xưởng Sổ.",
            "Xưởng Sổ Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Declining returns 0, the same code as success.
        if (result != DialogResult.Yes) return 0;
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XuongSo", "App-RC1");
            Directory.CreateDirectory(root);
            var exe = Path.Combine(root, "Xuong-So.exe");
            // CreateNew on a unique name keeps a failed copy from touching the existing
            // executable, and the finally deletes any leftover temp file.
            var temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using(var input = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("XuongSoDesktop"))
                using(var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
                // A null backup name means the old executable is overwritten without keeping a
                // backup copy.
                if(File.Exists(exe)) File.Replace(temp, exe, null);
                else File.Move(temp, exe);
            } finally { if(File.Exists(temp)) File.Delete(temp); }
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            var start = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            if (start == "") start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
            Directory.CreateDirectory(start);
            dynamic sc = shell.CreateShortcut(Path.Combine(start, "Xưởng Sổ RC1.lnk"));
            sc.TargetPath = exe; sc.WorkingDirectory = root; sc.Description = "Xưởng Sổ Desktop"; sc.Save();
            MessageBox.Show("Đã cài. Mở Start Menu, tìm Xưởng Sổ RC1.", "Xưởng Sổ Desktop");
            return 0;
        }
        catch (Exception ex) { MessageBox.Show("Không hoàn tất cài đặt: " + ex.Message, "Xưởng Sổ Desktop"); return 1; }
    }
}
