using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real App form on a fresh store folder: its navigation and action buttons, its grid,
/// and the dialogs it opens, which a timer answers in order as a user would.
/// </summary>
class Ledger : IDisposable
{
    const BindingFlags All = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    public static readonly Type App = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Xuong-So.exe")).GetType("App");
    public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Dir;
    public readonly Form Form;
    /// <summary>The text of every message box shown, in order.</summary>
    public readonly List<string> Messages = new List<string>();

    public static string NewDir() { return Path.Combine(Path.GetTempPath(), "xs-" + Guid.NewGuid().ToString("N")); }
    public static void SetDir(string dir) { App.GetField("Dir", All).SetValue(null, dir); }
    public Ledger(string dir = null)
    {
        Dir = dir ?? NewDir(); SetDir(Dir);
        Form = (Form)Activator.CreateInstance(App, true); Form.Show();
    }
    public void Dispose() { Form.Close(); }

    public object Call(string name, params object[] a)
    {
        try { return App.GetMethod(name, All).Invoke(Form, a); } catch (TargetInvocationException e) { throw e.InnerException; }
    }
    public T Get<T>(string field) { return (T)Field(Form, field); }
    public static object Field(Form app, string field) { return App.GetField(field, All).GetValue(app); }
    /// <summary>Runs App.Main in this process.</summary>
    public static int Main(params string[] args) { return (int)App.GetMethod("Main", All).Invoke(null, new object[] { args }); }
    public DataTable T(int i) { return Get<DataSet>("db").Tables[i]; }
    public DataGridView Grid { get { return Get<DataGridView>("grid"); } }
    public string StoreFile { get { return Path.Combine(Dir, "xuong-so.xml"); } }
    public string Store { get { return File.ReadAllText(StoreFile); } }
    public string Body { get { return string.Join("|", Get<Panel>("body").Controls.OfType<TextBox>().Select(t => t.Text)); } }
    public string Status { get { return Get<Label>("status").Text; } }
    public string Column(int c) { return string.Join("|", Grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[c].Value))); }

    static IEnumerable<Control> Tree(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Tree(k))); }
    static void Click(Control root, string text) { ((Button)Tree(root).First(b => b is Button && b.Text == text)).PerformClick(); }

    /// <summary>Opens a section through its navigation button (null for Tổng quan).</summary>
    public void Nav(string page) { Click(Form.Controls[0].Controls[0], page ?? "Tổng quan"); }
    public void Pick(int row) { Grid.CurrentCell = Grid.Rows[row].Cells[0]; }

    /// <summary>
    /// Clicks an action button; each dialog that comes on top gets the next answer, and one with
    /// no answer left is closed.
    /// </summary>
    public void Act(string button, params Action<Form>[] answers) { Run(() => Click(Get<FlowLayoutPanel>("actions"), button), answers); }
    public void Run(Action user, params Action<Form>[] answers)
    {
        var queue = new Queue<Action<Form>>(answers); Form last = null;
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible);
            if (top == null || top == last) return;
            last = top;
            var text = top.GetType().GetField("msgbox_text", All);
            if (text != null) Messages.Add((string)text.GetValue(top));
            var answer = queue.Count > 0 ? queue.Dequeue() : f => f.Close();
            top.BeginInvoke(new Action(() => answer(top)));
        };
        timer.Start();
        try { user(); } finally { timer.Dispose(); }
        Assert(queue.Count == 0, "unused answers");
    }
    static void Assert(bool ok, string what) { if (!ok) throw new Exception(what); }

    public static Action<Form> Press(string button) { return f => Click(f, button); }
    /// <summary>Types the values into the row editor's inputs in order, then presses Lưu.</summary>
    public static Action<Form> Fill(params string[] values)
    {
        return f =>
        {
            var layout = (TableLayoutPanel)f.Controls[0];
            for (int i = 0; i < values.Length; i++)
            {
                var input = layout.GetControlFromPosition(1, i);
                if (input is ComboBox) ((ComboBox)input).SelectedItem = values[i]; else input.Text = values[i];
            }
            Click(f, "Lưu");
        };
    }
    /// <summary>Answers a Save File dialog with the given path.</summary>
    public static Action<Form> SaveAs(string path)
    {
        return f => { f.Controls.OfType<ComboBox>().ElementAt(1).Text = path; Click(f, "Save"); };
    }
    /// <summary>Sets the combo boxes of the quote file dialog by index, then presses Xuất tệp….</summary>
    public static Action<Form> Choose(params int[] picks)
    {
        return f => { var c = Tree(f).OfType<ComboBox>().ToArray(); for (int i = 0; i < picks.Length; i++) c[i].SelectedIndex = picks[i]; Click(f, "Xuất tệp…"); };
    }

    public void Put(int i, string id, params string[] v) { Call("Put", i, id, v); }

    /// <summary>Adds a row on the given page through Thêm dòng.</summary>
    public void Add(string page, params string[] values) { Nav(page); Act("Thêm dòng", Fill(values)); }
}
