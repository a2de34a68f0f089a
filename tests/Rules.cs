using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on, grouped by part.</summary>
public class Rules
{
    static void Refused(string message, Action change) { Assert.Equal(message, Assert.Throws<ArgumentException>(change).Message); }

    // Unique codes ignoring case; codes in use can neither change nor go.
    [Fact]
    public void Codes()
    {
        using (var l = Window.Sample())
        {
            Refused("Mã đã tồn tại.", () => l.Put(0, "p2", "nv1", "Bình", ""));
            l.Put(3, "pay", "2026-12", "NV1", "100", "", "", "");
            Refused("Không đổi mã đã dùng trong chứng từ liên quan.", () => l.Put(0, "p", "NV2", "An", "Thợ"));
            Refused("Không đổi mã đã dùng trong chứng từ liên quan.", () => l.Put(1, "m", "VT02", "Thép", "kg", "5"));
            Refused("Không đổi mã đã dùng trong chứng từ liên quan.", () => l.Put(5, "q1", "BG2", "Khách A", "Bàn", "2", "100000", "10", "cái"));
            l.Put(0, "p", "nv1", "An Nguyễn", "Thợ");
            foreach (var gone in new[] { Tuple.Create(0, "p"), Tuple.Create(1, "m"), Tuple.Create(5, "q1") })
                Refused("Không thể xóa chứng từ hoặc mã đã được dùng ở mục khác.", () => l.Call("Remove", gone.Item1, gone.Item2));
            Assert.Equal("An Nguyễn", l.T(0).Rows.Find("p")[2]);
        }
    }

    // Stock never goes below zero: an issue, moving a receipt to another material, deleting it.
    [Fact]
    public void StockNeverBelowZero()
    {
        using (var l = Window.Sample())
        {
            l.Put(1, "m2", "VT02", "Gỗ", "tấm", "");
            Refused("Thao tác làm tồn kho âm.", () => l.Put(2, "out", "17/12/2026", "VT01", "Xuất", "3", "", "", "", ""));
            l.Put(2, "out", "17/12/2026", "VT01", "Xuất", "2", "", "", "", "");
            Refused("Thao tác làm tồn kho âm.", () => l.Put(2, "in", "16/12/2026", "VT02", "Nhập", "2", "", "", "", ""));
            Refused("Thao tác làm tồn kho âm.", () => l.Put(2, "out", "17/12/2026", "VT02", "Xuất", "2", "", "", "", ""));
            Refused("Xóa dòng này làm tồn kho âm.", () => l.Call("Remove", 2, "in"));
            Assert.Equal(0m, l.Call("Stock", "VT01", "")); Assert.Equal(0m, l.Call("Stock", "VT02", ""));
        }
    }

    // The purchase VAT modes without a price, net of VAT and without VAT, which refuses a rate.
    [Fact]
    public void PurchaseVat()
    {
        using (var l = Window.Sample())
        {
            Func<string, string, string, string[]> make = (price, mode, rate) => (string[])l.Call("Make", 2, "x", new[] { "17/12/2026", "VT01", "Nhập", "2", "", price, mode, rate });
            Assert.Equal(new[] { "2000", "200", "2200" }, make("1000", "Chưa gồm VAT", "10").Skip(8));
            Assert.Equal(new[] { "2000", "0", "2000" }, make("1000", "Không tính VAT", "").Skip(8));
            Assert.Equal(new[] { "", "", "" }, make("", "", "").Skip(8));
            Refused("Để trống thuế suất khi không tính VAT.", () => make("1000", "Không tính VAT", "10"));
        }
    }

    // Payroll: month as YYYY-MM, one row per employee and month, net pay never negative.
    [Fact]
    public void PayrollRules()
    {
        using (var l = Window.Sample())
        {
            Refused("Nhập tháng theo YYYY-MM.", () => l.Put(3, "a", "12/2026", "NV1", "100", "", "", ""));
            l.Put(3, "a", "2026-12", "NV1", "100", "", "", "");
            l.Put(3, "a", "2026-12", "nv1", "200", "", "", "");
            Refused("Đã có bảng lương của nhân viên trong tháng này.", () => l.Put(3, "b", "2026-12", "NV1", "100", "", "", ""));
            Refused("Thực nhận âm. Kiểm tra số liệu.", () => l.Put(3, "b", "2027-01", "NV1", "100", "50", "100", "51"));
            l.Put(3, "b", "2027-01", "NV1", "100", "50", "100", "50");
            Assert.Equal("200|0", string.Join("|", l.T(3).Rows.Cast<System.Data.DataRow>().Select(r => r[7])));
        }
    }

    // Costing: the price from margin is rounded up to whole đồng.
    [Fact]
    public void PriceFromMargin()
    {
        using (var l = new Ledger())
        {
            Assert.Equal(new[] { "33.33", "34", "2" }, ((string[])l.Call("Make", 4, "c", new[] { "Ghế", "3", "100", "", "", "" })).Skip(6));
        }
    }

    // Quotes: one customer per code, unit required, VAT rounded to whole đồng in the total.
    [Fact]
    public void QuoteRules()
    {
        using (var l = Window.Sample())
        {
            Refused("Một mã báo giá chỉ dùng cho một khách hàng.", () => l.Put(5, "q3", "bg1", "Khách B", "Tủ", "1", "10", "", "cái"));
            Refused("Thiếu ĐVT của mặt hàng.", () => l.Put(5, "q3", "BG1", "Khách A", "Tủ", "1", "10", "", ""));
            l.Put(5, "q3", "bg1", "khách a", "Tủ", "1", "15", "10", "cái");
            Assert.Equal(230017m, l.Call("QuoteTotal", "BG1"));
        }
    }

    // Quote files: a data error shows before any file is chosen; a name not matching the format is refused.
    [Fact]
    public void QuoteFileRefusals()
    {
        using (var l = Window.Sample())
        {
            string pdf = Window.Temp(".pdf");
            l.Nav("Báo giá"); l.Pick(1);
            l.Act("Xuất báo giá", Ledger.Choose(0, 1, 0), Ledger.Press("OK"), Ledger.Choose(0, 0, 1), Ledger.SaveAs(pdf), Ledger.Press("OK"));
            Assert.Equal(new[] { "Nhập VAT cho món này trước khi chọn Đã gồm VAT.", "Đuôi tệp không khớp định dạng đã chọn." }, l.Messages);
            Assert.False(File.Exists(pdf));
        }
    }

    // Orders: Cancel makes none, No freezes net totals that quote edits leave alone, a second request shows it.
    [Fact]
    public void OrderRules()
    {
        using (var l = Window.Sample())
        {
            l.Nav("Báo giá"); l.Pick(0);
            l.Act("Tạo đơn từ báo giá", Ledger.Press("Cancel"));
            Assert.Equal(0, l.T(7).Rows.Count);
            l.Act("Tạo đơn từ báo giá", Ledger.Press("No"));
            Assert.Equal("Chưa gồm VAT", l.Column(5)); Assert.Equal("", l.Column(7)); Assert.Equal("210000", l.Column(8));
            l.Put(5, "q1", "BG1", "Khách A", "Bàn đổi", "3", "100000", "10", "cái");
            l.Nav("Báo giá"); l.Pick(0); int shown = 0;
            l.Act("Tạo đơn từ báo giá", f => { shown = ((System.Windows.Forms.DataGridView)f.Controls[0]).Rows.Count; f.Close(); });
            Assert.Equal(2, shown); Assert.Equal(1, l.T(7).Rows.Count);
            l.Nav("Đơn hàng"); Assert.Equal("210000", l.Column(8));
        }
    }

    // Invoices: paid may not exceed the amount.
    [Fact]
    public void InvoiceRules()
    {
        using (var l = Window.Sample())
        {
            Refused("Đã thu không được lớn hơn hóa đơn.", () => l.Put(6, "i2", "HD2", "BG1", "100", "101"));
        }
    }

    // A rejected change or a failed save leaves data and file as they were, with the .bak kept.
    [Fact]
    public void RejectedChangeAndFailedSave()
    {
        using (var l = new Ledger())
        {
            l.Add("Nhân sự", "NV1", "An", ""); l.Add("Nhân sự", "NV2", "Bình", "");
            string store = l.Store, bak = File.ReadAllText(l.StoreFile + ".bak");
            l.Act("Thêm dòng", Ledger.Fill("nv2", "Chi", ""), Ledger.Press("OK"));
            Directory.CreateDirectory(l.StoreFile + ".tmp");
            l.Act("Thêm dòng", Ledger.Fill("NV3", "Dũng", ""), Ledger.Press("OK"));
            Assert.Equal("Mã đã tồn tại.", l.Messages[0]); Assert.Equal(2, l.Messages.Count);
            Assert.Equal(2, l.T(0).Rows.Count); Assert.Equal("NV1|NV2", l.Column(0));
            Assert.Equal(store, l.Store); Assert.Equal(bak, File.ReadAllText(l.StoreFile + ".bak"));
        }
    }

    // The live store is refused as a backup target and stays as it was.
    [Fact]
    public void BackupRefusesLiveStore()
    {
        using (var l = Window.Sample())
        {
            l.Call("Save"); string store = l.Store;
            l.Nav(null); l.Act("Sao lưu dữ liệu", Ledger.SaveAs(l.StoreFile), Ledger.Press("OK"));
            Assert.Equal("Hãy chọn tệp sao lưu khác.", l.Messages.Last()); Assert.Equal(store, l.Store);
        }
    }

    // A second instance exits with 3 while another holds the single-instance mutex.
    [Fact]
    public void SecondInstanceExits()
    {
        var held = new ManualResetEvent(false); var done = new ManualResetEvent(false);
        var holder = new Thread(() => { using (var m = new Mutex(true, @"Local\XuongSo.Desktop.CurrentUser")) { held.Set(); done.WaitOne(); m.ReleaseMutex(); } });
        holder.Start(); held.WaitOne();
        using (var l = new Ledger())
        {
            int code = 0;
            l.Run(() => code = Ledger.Main(), Ledger.Press("OK"));
            Assert.Equal(3, code); Assert.Equal("Xưởng Sổ đang mở.", l.Messages.Single());
        }
        done.Set(); holder.Join();
    }
}
