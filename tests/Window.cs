using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>One short test for each thing a user does in Xuong-So.exe, through its window.</summary>
public class Window
{
    internal static string Temp(string name) { Directory.CreateDirectory(Path.GetTempPath()); return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name); }

    /// <summary>Staff NV1, material VT01 (warn under 5) with 2 received, quote BG1 (230000 with VAT), invoice HD1.</summary>
    internal static Ledger Sample()
    {
        var l = new Ledger();
        l.Put(0, "p", "NV1", "An", "Thợ"); l.Put(1, "m", "VT01", "Thép", "kg", "5");
        l.Put(2, "in", "16/12/2026", "VT01", "Nhập", "2", "", "", "", "");
        l.Put(5, "q1", "BG1", "Khách A", "Bàn", "2", "100 000", "10", "cái"); l.Put(5, "q2", "BG1", "Khách A", "Ghế", "1", "10000", "", "bộ");
        l.Put(6, "i", "HD1", "BG1", "229000", "100000");
        return l;
    }

    // Main opens the window on an empty ledger with the dashboard.
    [Fact]
    public void StartShowsEmptyDashboard()
    {
        Ledger.SetDir(Ledger.NewDir()); string shown = null;
        var timer = new Timer { Interval = 200 };
        timer.Tick += delegate { var app = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType() == Ledger.App); if (app == null) return; timer.Stop(); shown = ((Panel)Ledger.Field(app, "body")).Controls[0].Text; app.Close(); };
        timer.Start();
        Assert.Equal(0, Ledger.Main());
        timer.Dispose();
        Assert.StartsWith("Nhân sự: 0", shown);
    }

    // Counts, receivables and the low-stock warning.
    [Fact]
    public void Dashboard()
    {
        using (var l = Sample())
        {
            l.Nav(null);
            Assert.Contains("Nhân sự: 1", l.Body); Assert.Contains("Vật tư: 1", l.Body); Assert.Contains("Báo giá: 1", l.Body);
            Assert.Contains("Công nợ phải thu: 129 000 đ", l.Body); Assert.Contains("Thép: 2 kg", l.Body);
        }
    }

    // The whole ledger as XML in a chosen file.
    [Fact]
    public void Backup()
    {
        using (var l = Sample())
        {
            string file = Temp(".xml");
            l.Nav(null); l.Act("Sao lưu dữ liệu", Ledger.SaveAs(file));
            var copy = new DataSet(); copy.ReadXml(file);
            Assert.Equal(2, copy.Tables["T5"].Rows.Count);
        }
    }

    // Add with a blank code, edit, delete.
    [Fact]
    public void Staff()
    {
        using (var l = new Ledger())
        {
            l.Add("Nhân sự", "", "An", "Thợ");
            Assert.Matches("^NV-[0-9A-F]{8}$", l.Column(0));
            l.Pick(0); l.Act("Sửa dòng", Ledger.Fill("NV-1", "Bình", "Thợ cả"));
            Assert.Equal("NV-1", l.Column(0)); Assert.Contains("Bình", l.Store);
            l.Pick(0); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal(0, l.Grid.Rows.Count); Assert.DoesNotContain("Bình", l.Store);
        }
    }

    // Add, edit, delete, with the current stock column.
    [Fact]
    public void Materials()
    {
        using (var l = Sample())
        {
            l.Add("Vật tư", "VT02", "Gỗ", "tấm", "");
            Assert.Equal("Thép|Gỗ", l.Column(1)); Assert.Equal("2|0", l.Column(4));
            l.Pick(1); l.Act("Sửa dòng", Ledger.Fill("VT03", "Gỗ thông", "tấm", "1"));
            Assert.Contains("VT03", l.Store);
            l.Pick(1); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal("VT01", l.Column(0)); Assert.DoesNotContain("VT03", l.Store);
        }
    }

    // A receipt with VAT picked in the combo box, edited, then a later issue deleted.
    [Fact]
    public void StockMovements()
    {
        using (var l = Sample())
        {
            l.Add("Nhập xuất kho", "17/12/2026", "vt01", "nhập", "10", "", "1100", "Đã gồm VAT", "10");
            Assert.Equal("|10000", l.Column(8)); Assert.Equal("|1000", l.Column(9)); Assert.Equal("|11000", l.Column(10));
            l.Pick(1); l.Act("Sửa dòng", Ledger.Fill("17/12/2026", "VT01", "Nhập", "20", "", "1000", "Chưa gồm VAT", "10"));
            Assert.Equal("|22000", l.Column(10));
            l.Add("Nhập xuất kho", "18/12/2026", "VT01", "Xuất", "22", "", "", "", "");
            Assert.Equal(0m, l.Call("Stock", "VT01", ""));
            l.Pick(2); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal(2, l.Grid.Rows.Count); Assert.DoesNotContain("18/12/2026", l.Store);
        }
    }

    // Net pay = base + bonus − advance − deductions; edit and delete.
    [Fact]
    public void Payroll()
    {
        using (var l = Sample())
        {
            l.Add("Tính lương", "2026-12", "NV1", "5 000 000", "200000", "100000", "");
            Assert.Equal("5100000", l.Column(6));
            l.Pick(0); l.Act("Sửa dòng", Ledger.Fill("2026-12", "NV1", "5 000 000", "0", "0", "1000000"));
            Assert.Equal("4000000", l.Column(6));
            l.Pick(0); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal(0, l.T(3).Rows.Count);
        }
    }

    // Unit cost, price from margin and expected profit.
    [Fact]
    public void Costing()
    {
        using (var l = new Ledger())
        {
            l.Add("Giá vốn", "Tủ", "2", "100000", "20000", "25", "");
            Assert.Equal("60000", l.Column(6)); Assert.Equal("80000", l.Column(7)); Assert.Equal("40000", l.Column(8));
            l.Pick(0); l.Act("Sửa dòng", Ledger.Fill("Tủ", "2", "100000", "20000", "25", "70000"));
            Assert.Equal("20000", l.Column(8));
            l.Pick(0); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal(0, l.T(4).Rows.Count);
        }
    }

    // Quote lines with VAT per line and the quote total.
    [Fact]
    public void Quotes()
    {
        using (var l = new Ledger())
        {
            l.Add("Báo giá", "BG1", "Khách A", "Bàn", "2", "100 000", "10", "cái");
            l.Add("Báo giá", "BG1", "Khách A", "Ghế", "1", "10000", "", "bộ");
            Assert.Equal("220000|10000", l.Column(8));
            l.Pick(1); l.Act("Tổng báo giá", Ledger.Press("OK"));
            Assert.Equal("230 000 đ", l.Messages.Single());
            l.Pick(1); l.Act("Sửa dòng", Ledger.Fill("BG1", "Khách A", "Ghế", "2", "10000", "", "bộ"));
            Assert.Equal(240000m, l.Call("QuoteTotal", "BG1"));
            l.Pick(1); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal("Bàn", l.Column(2));
        }
    }

    // A whole quote with VAT as XLSX; an item name of 60 lines, taller than a PDF page, still gives a PDF.
    [Fact]
    public void QuoteFile()
    {
        using (var l = Sample())
        {
            string file = Temp(".xlsx"), pdf = Temp(".pdf");
            l.Nav("Báo giá"); l.Pick(0); l.Act("Xuất báo giá", Ledger.Choose(1, 0, 1), Ledger.SaveAs(file));
            using (var z = ZipFile.OpenRead(file)) using (var r = new StreamReader(z.GetEntry("xl/worksheets/sheet1.xml").Open()))
                Assert.Contains("210000", r.ReadToEnd());
            l.Put(5, "q1", "BG1", "Khách A", string.Join("\n", Enumerable.Repeat("Tủ", 60)), "2", "100000", "10", "cái");
            l.Nav("Báo giá"); l.Pick(0); l.Act("Xuất báo giá", Ledger.Choose(0, 0, 0), Ledger.SaveAs(pdf));
            Assert.StartsWith("%PDF-1.4", File.ReadAllText(pdf));
        }
    }

    // All lines frozen into an order with VAT, then shown.
    [Fact]
    public void OrderFromQuote()
    {
        using (var l = Sample())
        {
            l.Put(5, "q2", "BG1", "Khách A", "Ghế", "1", "10000", "0", "bộ");
            l.Nav("Báo giá"); l.Pick(0); int lines = 0;
            l.Act("Tạo đơn từ báo giá", Ledger.Press("Yes"), f => { lines = ((DataGridView)f.Controls[0]).Rows.Count; f.Close(); });
            Assert.Equal(2, lines); Assert.Equal("Đơn hàng", l.Get<Label>("title").Text);
            Assert.Equal("230000", l.Column(8)); Assert.Equal("Đã gồm VAT", l.Column(5));
        }
    }

    // Amount still owed and live difference from the quote total; edit and delete.
    [Fact]
    public void Invoices()
    {
        using (var l = Sample())
        {
            l.Add("Hóa đơn & công nợ", "HD2", "bg1", "230000", "");
            Assert.Equal("129000|230000", l.Column(4)); Assert.Equal("-1000|0", l.Column(5));
            l.Put(5, "q2", "BG1", "Khách A", "Ghế", "2", "10000", "", "bộ");
            l.Nav("Hóa đơn & công nợ"); Assert.Equal("-11000|-10000", l.Column(5));
            l.Pick(1); l.Act("Sửa dòng", Ledger.Fill("HD2", "BG1", "230000", "30000"));
            Assert.Equal("129000|200000", l.Column(4));
            l.Pick(1); l.Act("Xóa dòng", Ledger.Press("Yes"));
            Assert.Equal(1, l.T(6).Rows.Count);
        }
    }

    // The order's lines through Xem chi tiết and through a double-click.
    [Fact]
    public void Orders()
    {
        using (var l = Sample())
        {
            l.Call("OrderFromQuote", l.T(5).Rows.Find("q1"), false);
            l.Nav("Đơn hàng"); l.Pick(0); string seen = "";
            Action<Form> read = f => { seen += string.Join(",", ((DataGridView)f.Controls[0]).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value)) + ";"; f.Close(); };
            l.Act("Xem chi tiết", read);
            l.Run(() => typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(l.Grid, new object[] { new DataGridViewCellEventArgs(0, 0) }), read);
            Assert.Equal("Bàn,Ghế;Bàn,Ghế;", seen);
        }
    }

    // The shown section as UTF-8 CSV with a BOM, formula-like cells made safe.
    [Fact]
    public void CsvExport()
    {
        using (var l = new Ledger())
        {
            l.Add("Nhân sự", "NV1", "=1+1", "Thợ");
            string file = Temp(".csv"); l.Act("Xuất CSV", Ledger.SaveAs(file));
            var bytes = File.ReadAllBytes(file);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Equal("\"Mã NV\",\"Họ tên\",\"Chức vụ\"\n\"NV1\",\"'=1+1\",\"Thợ\"\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Replace("\r", ""));
        }
    }

    // Each change is saved at once, keeps a .bak and survives a restart.
    [Fact]
    public void Saving()
    {
        string dir;
        using (var l = new Ledger()) { dir = l.Dir; l.Add("Nhân sự", "NV1", "An", ""); l.Add("Nhân sự", "NV2", "Bình", ""); }
        Assert.Contains("NV1", File.ReadAllText(Path.Combine(dir, "xuong-so.xml.bak")));
        using (var l = new Ledger(dir)) { l.Nav("Nhân sự"); Assert.Equal("NV1|NV2", l.Column(0)); }
    }
}
