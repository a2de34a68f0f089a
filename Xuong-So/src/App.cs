/*
 * Runs a single-window workshop ledger. Every section is a string-typed table, T0 to T7, in one
 * DataSet, alongside an OrderLines table, and the whole set is loaded from and saved to one XML
 * file. Each change goes through Commit, which snapshots the DataSet, lets Put or Remove validate
 * and apply it through Make, saves, and restores the snapshot if anything throws. Make turns the
 * text typed into a section's inputs into stored column values, including derived money amounts,
 * while Stock, QuoteTotal and Referenced enforce rules across sections. Quotes can be exported
 * through QuoteRows and QuoteFiles.Write or frozen into orders by OrderFromQuote, and --self-test
 * drives the same paths without showing the window.
 */
using System;

using System.Collections.Generic;



using System.Data;


using System.Drawing;

using System.Globalization;

using System.IO;

using System.IO.Compression;

using System.Linq;

using System.Security.Cryptography;

using System.Text;

using System.Threading;

using System.Windows.Forms;


using System.Xml;



/// <summary>
/// Holds the form, its layout controls, the in-memory DataSet and all validation and export logic;
/// the active field decides which section the shared controls show.
/// </summary>
class App : Form{

/// <summary>
/// Folder name appended to the root given after --self-test, so test data is kept apart from the
/// default store folder.
/// </summary>
const string DataDir="data";
/// <summary>
/// Default store folder under the user's local application data; Main replaces it in self-test mode
/// before the form, and so LoadData, is created.
/// </summary>
static string Dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"XuongSo","Data-RC1");
string StoreFile{get{return Path.Combine(Dir,"xuong-so.xml");}}



/// <summary>
/// Commit may swap this for a snapshot and the self-test reassigns it from LoadData; tables are
/// reached through db each time (T or db.Tables), so they follow that swap.
/// </summary>
DataSet db;
/// <summary>
/// -1 for the dashboard, otherwise the section index into Names, Inputs and db.Tables; the grid,
/// Edit, Delete and CSV export all read it.
/// </summary>
int active=-1;
/// <summary>
/// Used only by Money for display grouping; stored values use the invariant culture.
/// </summary>
static readonly CultureInfo Vi=CultureInfo.GetCultureInfo("vi-VN");
/// <summary>
/// One grid reused by every section page; ShowPage keeps it while disposing other body controls,
/// and RefreshGrid rebuilds its columns and rows.
/// </summary>
DataGridView grid=new DataGridView{Dock=DockStyle.Fill,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,BackgroundColor=Color.White};
Label title=new Label();
Label status=new Label();
FlowLayoutPanel actions=new FlowLayoutPanel();
Panel body=new Panel();
/// <summary>
/// One entry per section: element 0 is the page and dialog title, and element j from 1 on is the
/// header of DataRow column j (column 0 is the hidden ID). The array length therefore fixes each
/// table's column count in Schema.
/// </summary>
static readonly string[][] Names={
 new[]{"Nhân sự","Mã NV","Họ tên","Chức vụ"},
 new[]{"Vật tư","Mã vật tư","Tên vật tư","Đơn vị","Cảnh báo dưới"},
 new[]{"Nhập xuất kho","Ngày","Mã vật tư","Loại (Nhập/Xuất)","Số lượng","Ghi chú","Đơn giá mua (tùy chọn)","VAT đầu vào","Thuế suất %","Tiền trước VAT","Tiền VAT","Tiền đã gồm VAT"},
 new[]{"Tính lương","Tháng (YYYY-MM)","Mã NV","Lương cơ bản","Thưởng","Tạm ứng","Khấu trừ khác","Thực nhận"},
 new[]{"Giá vốn","Mặt hàng","Số lượng","Chi phí vật tư","Chi phí khác","Biên lợi nhuận %","Giá bán tự nhập / món","Giá vốn / món","Giá bán / món","Lãi dự kiến"},
 new[]{"Báo giá","Mã báo giá","Khách hàng","Mặt hàng","Số lượng","Đơn giá chưa VAT","VAT % (để trống nếu không áp dụng)","Trước VAT","VAT","Tổng","ĐVT"},
 new[]{"Hóa đơn & công nợ","Mã hóa đơn","Mã báo giá","Số tiền hóa đơn","Đã thu","Còn phải thu","Chênh lệch với báo giá"},
 new[]{"Đơn hàng","Mã đơn","Báo giá nguồn","Bản chụp SHA-256","Khách hàng","Ngày tạo","Cách ghi VAT","Trước VAT","VAT","Tổng đã chốt"}};
/// <summary>
/// Number of typed inputs per section, stored in the leading columns; Make appends derived columns
/// after them. Orders have zero because rows come only from quotes. For quotes, 7 inputs become 10
/// stored columns: six typed values, three computed amounts, then the unit.
/// </summary>
static readonly int[] Inputs={3,4,8,6,6,7,4,0};
/// <summary>
/// Index order matches the format combo box in QuoteFileDialog and the format index passed to
/// QuoteFiles.Write.
/// </summary>
static readonly string[] QuoteExt={".pdf",".xlsx",".docx",".csv"};
/// <summary>
/// vi-VN groups with dots and uses a decimal comma, and the dots then become spaces: 1234567.5
/// gives "1.234.567,5", then "1 234 567,5".
/// </summary>
static string Money(decimal x){return x.ToString("#,0.##",Vi).Replace(".", " ");}

/// <summary>
/// Exits with 0 on success, 1 on any exception and 3 when another instance in the same session
/// holds the mutex; in self-test mode results go to result.txt instead of message boxes.
/// </summary>
[STAThread]
static int Main(string[] args){
 // Self-test needs exactly two arguments: the flag and a writable root folder.
 bool test=args.Length==2&&args[0]=="--self-test";
 try{
  // Must run before new App(), whose constructor calls LoadData on Dir.
  if(test)Dir=Path.Combine(args[1],DataDir);
  // The Local\ prefix scopes the mutex to the login session; WaitOne(0) checks without waiting.
  using(var single=new Mutex(false,@"Local\XuongSo.Desktop.CurrentUser")){
   if(!single.WaitOne(0)){if(!test)MessageBox.Show("Xưởng Sổ đang mở.");return 3;}
   try{Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);using(var app=new App()){
    // Test throws at the first failed check, so the PASS text is written only when every step ran;
    // the catch below writes the exception text instead.
    if(test){app.Test();File.WriteAllText(Path.Combine(args[1],"result.txt"),"PASS native forms, business validation, VAT, inventory, roundtrip and CSV");}
    else Application.Run(app);
   }}finally{single.ReleaseMutex();}
  }
  return 0;
 }catch(Exception ex){if(test)File.WriteAllText(Path.Combine(args[1],"result.txt"),ex.ToString());else MessageBox.Show(ex.Message,"Xưởng Sổ");return 1;}
}

/// <summary>
/// Tables are named T0 to T7 so their index equals the section index; each has a string ID primary
/// key and string columns C1..Cn, one per header. Amounts are kept as invariant-culture text and
/// parsed back with D.
/// </summary>
static DataSet Schema(){var set=new DataSet("XuongSo");for(int i=0;i<Names.Length;i++){var t=set.Tables.Add("T"+i);t.Columns.Add("ID",typeof(string));t.PrimaryKey=new[]{t.Columns[0]};for(int j=1;j<Names[i].Length;j++)t.Columns.Add("C"+j,typeof(string));}
 // Order lines have no key; OrderID links each one to a T7 ID, and the values are copied from
 // quote rows when the order is frozen.
 var orderLines=set.Tables.Add("OrderLines");foreach(string c in new[]{"OrderID","Item","Unit","Qty","Price","Subtotal","VAT","Total"})orderLines.Columns.Add(c,typeof(string));return set;}
/// <summary>
/// IgnoreSchema reads into the fresh schema and discards data that does not match it; when no file
/// exists, every table starts empty.
/// </summary>
DataSet LoadData(){var set=Schema();if(File.Exists(StoreFile))set.ReadXml(StoreFile,XmlReadMode.IgnoreSchema);return set;}
/// <summary>
/// Writes a temporary file first, then File.Replace swaps it in and keeps the previous store as
/// .bak; on the first save there is nothing to replace, so the file is moved into place.
/// </summary>
void Save(){Directory.CreateDirectory(Dir);string tmp=StoreFile+".tmp";db.WriteXml(tmp,XmlWriteMode.IgnoreSchema);if(File.Exists(StoreFile))File.Replace(tmp,StoreFile,StoreFile+".bak");else File.Move(tmp,StoreFile);}
static string S(DataRow r,int c){return Convert.ToString(r[c],CultureInfo.InvariantCulture);}
static bool Eq(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
/// <summary>
/// Strips spaces and no-break spaces, turns the comma into the decimal point and allows nothing but
/// a decimal point. "125 000" gives 125000 and "12,5" gives 12.5, while "1.000.000", a minus sign,
/// a value above 10^12, or blank text without empty=true all throw ArgumentException. With
/// empty=true, blank input gives 0.
/// </summary>
static decimal N(string s,bool empty=false){string t=s.Trim().Replace(" ","").Replace("\u00A0","");if(t.Length==0&&empty)return 0m;decimal x;
 if(!decimal.TryParse(t.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out x)||x<0||x>1000000000000m)throw new ArgumentException("Số không hợp lệ. Ví dụ: 125 000 hoặc 12,5. Không dùng dấu chấm phân cách nghìn.");return x;}
/// <summary>
/// Reads back text written by F; decimal.Parse throws FormatException on blank text, so it is
/// applied to columns Make fills with numbers.
/// </summary>
static decimal D(DataRow r,int c){return decimal.Parse(S(r,c),CultureInfo.InvariantCulture);}
static string F(decimal x){return x.ToString(CultureInfo.InvariantCulture);}
/// <summary>
/// Rounds to whole đồng with halves going away from zero, so 1500.5 becomes 1501.
/// </summary>
static decimal Vnd(decimal x){return decimal.Round(x,0,MidpointRounding.AwayFromZero);}
/// <summary>
/// A value starting with =, +, -, @, tab, CR or LF gets a leading apostrophe so spreadsheet
/// programs read it as text. Every value is then quoted with inner quotes doubled, so =1 becomes
/// "'=1".
/// </summary>
static string CSV(string x){if(x.Length>0&&"=+-@\t\r\n".IndexOf(x[0])>=0)x="'"+x;return "\""+x.Replace("\"","\"\"")+"\"";}

/// <summary>
/// Data is loaded before the window is built; ShowPage(-1) at the end fills the dashboard, so the
/// title, actions, body and status controls must already be in place.
/// </summary>
App(){db=LoadData();Text = "Xưởng Sổ Desktop  |  v1.0.0-rc.1";
 Font=new Font("Segoe UI",10);Size=new Size(1140,700);MinimumSize=new Size(760,500);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;
 var outer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
 outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,215));outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
 var nav=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.FromArgb(20,48,40),Padding=new Padding(9,12,9,8),AutoScroll=true};
 nav.Controls.Add(new Label{Text="XƯỞNG SỔ",Width=186,Height=38,ForeColor=Color.White,Font=new Font("Segoe UI",16,FontStyle.Bold),TextAlign=ContentAlignment.MiddleCenter});
 Nav(nav,"Tổng quan",-1);
 for(int i=0;i<Names.Length;i++)Nav(nav,Names[i][0],i);
 outer.Controls.Add(nav,0,0);
 var page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new Padding(18,10,18,8)};
 page.RowStyles.Add(new RowStyle(SizeType.Absolute,60));page.RowStyles.Add(new RowStyle(SizeType.Absolute,48));page.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
 title.Dock=DockStyle.Fill;title.Font=new Font("Segoe UI",20,FontStyle.Bold);title.TextAlign=ContentAlignment.MiddleLeft;
 actions.Dock=DockStyle.Fill;actions.WrapContents=false;actions.AutoScroll=true;body.Dock=DockStyle.Fill;status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleLeft;
 grid.Dock=DockStyle.Fill;
 // Header clicks give RowIndex -1 and are ignored; on the orders page a double-click opens the
 // frozen order, and elsewhere it opens the row editor.
 grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex<0)return;if(active==7)ShowOrder(Selected());else Edit(true);};
 page.Controls.Add(title,0,0);page.Controls.Add(actions,0,1);page.Controls.Add(body,0,2);page.Controls.Add(status,0,3);
 outer.Controls.Add(page,1,0);Controls.Add(outer);ShowPage(-1);}

/// <summary>
/// Each button captures its own section index; -1 leads to the dashboard.
/// </summary>
void Nav(FlowLayoutPanel p,string t,int i){var b=new Button{Text=t,Width=183,Height=34,FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=Color.FromArgb(38,77,64)};
 b.FlatAppearance.BorderSize=0;b.Click+=delegate{ShowPage(i);};p.Controls.Add(b);}
/// <summary>
/// Any exception from the action, including ArgumentException from validation, is shown as a
/// warning, so a rejected action leaves the window running.
/// </summary>
void ActionButton(string s,Action invoke){var b=new Button{Text=s,AutoSize=true,Height=33,Padding=new Padding(4,0,4,0)};b.Click+=delegate{try{invoke();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Xưởng Sổ",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};actions.Controls.Add(b);}
/// <summary>
/// Disposes the old action buttons and every body control except the shared grid, which must
/// outlive page changes, then builds the page for section i.
/// </summary>
void ShowPage(int i){active=i;foreach(Control b in actions.Controls.Cast<Control>().ToArray())b.Dispose();foreach(Control c in body.Controls.Cast<Control>().ToArray())if(c!=grid)c.Dispose();body.Controls.Clear();status.Text="Bản thử · Chỉ dùng dữ liệu mẫu · Dữ liệu lưu trên máy";title.Text=i<0?"Tổng quan":Names[i][0];
 // A material is listed when its stock, summed over all movements, is below the threshold in its
 // column 4.
 if(i<0){var warnings=T(1).AsEnumerable().Where(r=>Stock(S(r,1),"")<D(r,4)).Select(r=>S(r,2)+": "+Money(Stock(S(r,1),""))+" "+S(r,3));
  // Quotes are counted by distinct code because one quote spans several rows, and receivables sum
  // column 5 of every invoice. Line breaks are written as the two characters \n and replaced with
  // Environment.NewLine below.
  string text="Nhân sự: "+T(0).Rows.Count+"\\nVật tư: "+T(1).Rows.Count+"\\nBáo giá: "+T(5).AsEnumerable().Select(r=>S(r,1)).Distinct(StringComparer.OrdinalIgnoreCase).Count()+"\\nCông nợ phải thu: "+Money(T(6).AsEnumerable().Sum(r=>D(r,5)))+" đ\\n\\nTỒN DƯỚI NGƯỠNG\\n"+string.Join("\\n",warnings);
  body.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,Text=text.Replace("\\n",Environment.NewLine),ScrollBars=ScrollBars.Vertical,BackColor=Color.White});
  // Refuses the live store file, compared by full path ignoring case, and writes the XML without
  // schema.
  ActionButton("Sao lưu dữ liệu",delegate{using(var d=new SaveFileDialog{Filter="Bản sao XML (*.xml)|*.xml",FileName="Xuong-So-Sao-Luu.xml"})if(d.ShowDialog(this)==DialogResult.OK){if(string.Equals(Path.GetFullPath(d.FileName),Path.GetFullPath(StoreFile),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Hãy chọn tệp sao lưu khác.");db.WriteXml(d.FileName,XmlWriteMode.IgnoreSchema);status.Text="Đã xuất bản sao dữ liệu.";}
  });return;
 }
 // Orders have no input columns, so this page offers only viewing and CSV export, with no add,
 // edit or delete.
 if(i==7){ActionButton("Xem chi tiết",()=>ShowOrder(Selected()));ActionButton("Xuất danh sách CSV",ExportDialog);body.Controls.Add(grid);RefreshGrid();return;}
 ActionButton("Thêm dòng",()=>Edit(false));ActionButton("Sửa dòng",()=>Edit(true));ActionButton("Xóa dòng",Delete);
 if(i==5)ActionButton("Xuất báo giá",QuoteFileDialog);
 // On the quotes page, order creation takes the place of the CSV button.
 if(i==5)ActionButton("Tạo đơn từ báo giá",CreateOrder);else ActionButton("Xuất CSV",ExportDialog);
 // Shows the VAT-inclusive sum of all rows that share the selected row's quote code.
 if(i==5)ActionButton("Tổng báo giá",()=>{var r=Selected();if(r!=null)MessageBox.Show(this,Money(QuoteTotal(S(r,1)))+" đ","Tổng gồm VAT · "+S(r,1));});
 body.Controls.Add(grid);RefreshGrid();}
/// <summary>
/// Columns are rebuilt from the active section's headers, so grid column k-1 shows DataRow column
/// k.
/// </summary>
void RefreshGrid(){grid.Rows.Clear();grid.Columns.Clear();for(int i=1;i<Names[active].Length;i++)grid.Columns.Add("C"+i,Names[active][i]);
 if(active==1)grid.Columns.Add("stock","Tồn hiện tại");
 // Values go through Cell so the invoice difference is recomputed from current quotes; each grid
 // row's Tag holds the row ID that Selected uses to find the DataRow by primary key.
 foreach(DataRow r in T(active).Rows){var values=Enumerable.Range(1,Names[active].Length-1).Select(j=>Cell(active,r,j)).ToList();if(active==1)values.Add(Money(Stock(S(r,1),"")));grid.Rows[grid.Rows.Add(values.ToArray())].Tag=S(r,0);}
 status.Text=grid.Rows.Count+" dòng · Dữ liệu lưu trên máy";}
 
/// <summary>
/// Returns null when nothing is selected; callers either return quietly or throw an
/// ArgumentException.
/// </summary>
DataRow Selected(){return grid.CurrentRow==null?null:T(active).Rows.Find(grid.CurrentRow.Tag);}
/// <summary>
/// Snapshots the whole DataSet, so a throw from validation, from the change or from Save puts the
/// previous data back and rethrows; the grid is refreshed only after a successful save.
/// </summary>
void Commit(Action work){var backup=db.Copy();try{work();Save();}catch{db=backup;throw;}RefreshGrid();}
/// <summary>
/// Runs through Commit, so a rejected Remove or a failed save changes nothing.
/// </summary>
void Delete(){var r=Selected();if(r==null)return;if(MessageBox.Show(this,"Xóa dòng đang chọn?","Xác nhận",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes)Commit(()=>Remove(active,S(r,0)));}

/// <summary>
/// Freezes all rows sharing the quote code into one order, or returns the existing order for that
/// code, so a second call never makes a duplicate. Every line needs a unit, and with VAT every line
/// needs a rate. The SHA-256 snapshot hashes each value length-prefixed, so ("ab","c") gives
/// 2:ab1:c, unlike ("a","bc"). Amounts are copied as text, so later quote edits leave the order
/// unchanged; without VAT the VAT fields stay empty and totals equal subtotals.
/// </summary>
DataRow OrderFromQuote(DataRow origin,bool included){string code=S(origin,1);var made=T(7).AsEnumerable().FirstOrDefault(r=>Eq(S(r,2),code));if(made!=null)return made;var lines=T(5).AsEnumerable().Where(r=>Eq(S(r,1),code)).ToArray();if(lines.Length==0 || lines.Any(r=>S(r,10).Trim().Length==0))throw new ArgumentException("Điền ĐVT cho mọi món trước khi tạo đơn.");if(included && lines.Any(r=>S(r,6).Trim().Length==0))throw new ArgumentException("Còn món chưa nhập thuế suất VAT. Hãy kiểm tra báo giá.");string id=Guid.NewGuid().ToString("N"),no="DH-"+id.Substring(0,12).ToUpperInvariant();var basis=new StringBuilder();foreach(var l in lines)foreach(var v in l.ItemArray.Select(x=>Convert.ToString(x)))basis.Append(v.Length).Append(':').Append(v);string hash;using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(basis.ToString()))).Replace("-","");decimal before=lines.Sum(r=>D(r,7)),vat=included?lines.Sum(r=>D(r,8)):0m;var row=T(7).Rows.Add(id,no,code,hash,S(origin,2),DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),included?"Đã gồm VAT":"Chưa gồm VAT",F(before),included?F(vat):"",F(before+vat));foreach(var l in lines)db.Tables["OrderLines"].Rows.Add(id,S(l,3),S(l,10),S(l,4),S(l,5),S(l,7),included?S(l,8):"",included?S(l,9):S(l,7));return row;}

/// <summary>
/// An existing order is shown instead of being rebuilt. The dialog defaults to Cancel; Yes freezes
/// VAT-inclusive totals and No freezes net totals. Commit removes the new order and its lines if
/// saving fails, and the orders page is opened before the detail dialog.
/// </summary>
void CreateOrder(){var row=Selected();if(row==null)throw new ArgumentException("Chọn báo giá trước.");string code=S(row,1);var existing=T(7).AsEnumerable().FirstOrDefault(r=>Eq(S(r,2),code));if(existing!=null){ShowOrder(existing);return;}var include=MessageBox.Show(this,"Tạo đơn cho báo giá "+code+"?\nCó: dùng tổng đã gồm VAT.\nKhông: dùng tổng chưa gồm VAT.\nHủy: không tạo đơn.","Xác nhận tạo đơn",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);if(include==DialogResult.Cancel)return;DataRow made=null;Commit(()=>made=OrderFromQuote(row,include==DialogResult.Yes));ShowPage(7);ShowOrder(made);}
/// <summary>
/// Lists the lines whose OrderID equals this order's ID, skipping that first column so the seven
/// remaining values fill the seven grid columns.
/// </summary>
void ShowOrder(DataRow row){if(row==null)return;using(var f=new Form{Text="Đơn "+S(row,1),Size=new Size(1000,420),MinimumSize=new Size(650,340),StartPosition=FormStartPosition.CenterParent,Font=Font}){var dg=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,ReadOnly=true,RowHeadersVisible=false,BackgroundColor=Color.White,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells};var cols=new[]{"Mặt hàng","ĐVT","Số lượng","Đơn giá","Trước VAT","VAT","Tổng"};for(int i=0;i<cols.Length;i++)dg.Columns.Add("K"+i,cols[i]);foreach(DataRow l in db.Tables["OrderLines"].Rows)if(S(l,0)==S(row,0))dg.Rows.Add(l.ItemArray.Skip(1).ToArray());var title=new Label{Text="Báo giá nguồn: "+S(row,2)+"    |    "+S(row,4)+"    |    "+S(row,6)+"    |    Tổng: "+Money(D(row,9))+" đ",Dock=DockStyle.Top,Height=56,Padding=new Padding(12,12,0,0)};f.Controls.Add(dg);f.Controls.Add(title);f.ShowDialog(this);}}
/// <summary>
/// BG1 still has a line without a VAT rate, so freezing with VAT must throw before any row is
/// added. Without VAT the order totals 200000 + 10000 = 210000 over 2 lines, and a second call
/// returns the same row.
/// </summary>
void TestQuoteOrder(){var q1=T(5).Rows.Find("q1");Reject(()=>OrderFromQuote(q1,true));Assert(T(7).Rows.Count==0);var first=OrderFromQuote(q1,false);Assert(D(first,9)==210000m && db.Tables["OrderLines"].Rows.Count==2);Assert(ReferenceEquals(OrderFromQuote(q1,false),first) && T(7).Rows.Count==1);
 // Raising line A to 120 000 makes the quote 240000 + 24000 + 10000 = 274000, while the frozen
 // order keeps 210000 and its copied item name.
 decimal frozenTotal=D(first,9);Put(5,"q1",new[]{"BG1","Khách mẫu","A đổi giá","2","120 000","10","cái"});Assert(QuoteTotal("BG1")==274000m && D(first,9)==frozenTotal && S(db.Tables["OrderLines"].Rows[0],1)=="A");
 // BG2's single line of 20000 at 10 % gives 22000; both orders and all three lines must survive a
 // save and reload.
 var v=OrderFromQuote(T(5).Rows.Find("v1"),true);Assert(D(v,9)==22000m);Save();db=LoadData();Assert(T(7).Rows.Count==2 && D(T(7).Rows[0],9)==frozenTotal && db.Tables["OrderLines"].Rows.Count==3);}

/// <summary>
/// Builds the rows passed to QuoteFiles.Write: four heading rows, then either one item row for the
/// selected line or, when order is true, totals over every row sharing its quote code. It throws
/// before any file is chosen if a single line has no unit or, with VAT, if any line involved has no
/// rate.
/// </summary>
List<string[]> QuoteRows(DataRow selected,bool order,bool withVat){
 var lines=(order?T(5).AsEnumerable().Where(r=>Eq(S(r,1),S(selected,1))).ToArray():new[]{selected}).ToList();
 var rows=new List<string[]>{new[]{order?"BÁO GIÁ TỔNG ĐƠN":"BÁO GIÁ CHI TIẾT MỘT MÓN"},new[]{"Mã báo giá: "+S(selected,1)},new[]{"Khách hàng: "+S(selected,2)},new[]{"Tiền tệ: VND · "+(withVat?"ĐÃ GỒM VAT":"CHƯA GỒM VAT")}};
 // Whole-quote exports list no items. Without VAT, a single line's VAT cell stays empty and its
 // published total is the net amount.
 if(order)rows.Add(new[]{"Chỉ tiêu","Số tiền (VND)"});
 else{if(S(selected,10).Length==0)throw new ArgumentException("Bổ sung ĐVT cho món này trước khi xuất.");if(withVat && S(selected,6).Length==0)throw new ArgumentException("Nhập VAT cho món này trước khi chọn Đã gồm VAT.");rows.Add(new[]{"Mặt hàng","ĐVT","SL","Đơn giá chưa VAT","Trước VAT","VAT","Tổng công bố"});rows.Add(new[]{S(selected,3),S(selected,10),S(selected,4),S(selected,5),S(selected,7),withVat?S(selected,8):"",withVat?S(selected,9):S(selected,7)});}
 // A blank rate column means VAT was not entered, because Make keeps a blank rate blank instead of
 // storing 0.
 if(withVat && lines.Any(r=>S(r,6).Length==0))throw new ArgumentException("Còn dòng chưa nhập VAT. Điền thuế suất hoặc chọn Chưa gồm VAT.");
 // VAT is added to the grand total only in VAT mode; the test line of 2 × 100 000 at 10 % gives
 // 200000, 20000 and 220000.
 decimal before=lines.Sum(r=>D(r,7)),vat=lines.Sum(r=>D(r,8));rows.Add(new[]{"Tổng trước VAT",F(before)});if(withVat)rows.Add(new[]{"Tiền VAT",F(vat)});rows.Add(new[]{withVat?"Tổng đã gồm VAT":"Tổng chưa gồm VAT",F(before+(withVat?vat:0))});return rows;}
/// <summary>
/// The three combo boxes pick the layout (index 1 = whole quote), the VAT mode (index 1 = with VAT)
/// and the format (an index into QuoteExt); QuoteRows runs before the save dialog so data errors
/// appear first.
/// </summary>
void QuoteFileDialog(){var row=Selected();if(row==null)throw new ArgumentException("Chọn một dòng báo giá trước.");
 // A chosen file name whose extension does not match the format is refused. Errors are shown over
 // this dialog, which stays open; success sets DialogResult to close it.
 using(var f=new Form{Text="Xuất báo giá gửi khách",Font=Font,ClientSize=new Size(545,275),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=2,RowCount=5};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));var choices=new[]{new[]{"Chi tiết món đang chọn","Tổng đơn (không liệt kê món)"},new[]{"Chưa gồm VAT","Đã gồm VAT"},new[]{"PDF (*.pdf)","Excel (*.xlsx)","Word (*.docx)","CSV (*.csv)"}};var labels=new[]{"Mẫu báo giá","VAT","Định dạng tệp"};var combos=new ComboBox[3];for(int i=0;i<combos.Length;i++){layout.RowStyles.Add(new RowStyle(SizeType.Absolute,43));layout.Controls.Add(new Label{Text=labels[i],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,i);combos[i]=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill,Margin=new Padding(5,8,4,4),AccessibleName=labels[i]};combos[i].Items.AddRange(choices[i]);combos[i].SelectedIndex=0;layout.Controls.Add(combos[i],1,i);}var note=new Label{Dock=DockStyle.Fill,Text="Tệp gửi khách không chứa giá vốn, lợi nhuận hay tiền hoa hồng."};layout.Controls.Add(note,0,3);layout.SetColumnSpan(note,2);var save=new Button{Text="Xuất tệp…",AutoSize=true,Height=36,Anchor=AnchorStyles.Right};save.Click+=delegate{try{int fi=combos[2].SelectedIndex;var rows=QuoteRows(row,combos[0].SelectedIndex==1,combos[1].SelectedIndex==1);using(var d=new SaveFileDialog{Filter=choices[2][fi]+"|*"+QuoteExt[fi],DefaultExt=QuoteExt[fi].Substring(1),AddExtension=true,FileName="Bao-gia"+QuoteExt[fi]})if(d.ShowDialog(f)==DialogResult.OK){if(!Eq(Path.GetExtension(d.FileName),QuoteExt[fi]))throw new ArgumentException("Đuôi tệp không khớp định dạng đã chọn.");QuoteFiles.Write(d.FileName,fi,rows);status.Text="Đã xuất "+Path.GetFileName(d.FileName);f.DialogResult=DialogResult.OK;}}catch(Exception ex){MessageBox.Show(f,ex.Message,"Không thể xuất báo giá");}}; layout.Controls.Add(save,1,4);f.Controls.Add(layout);f.AcceptButton=save;f.ShowDialog(this);}}
/// <summary>
/// Writes every combination of layout, VAT mode and format under the self-test root; the
/// whole-quote VAT case uses BG2 because BG1 has a line without a rate. Excel and Word files are
/// opened as zip archives, and their main part must contain the customer and the VAT label, plus
/// the unit for single items, but no cost wording.
/// </summary>
void TestQuoteExport(string root){var q=T(5).Rows.Find("q1");foreach(bool ord in new[]{false,true})foreach(bool vat in new[]{false,true}){var sel=vat&&ord?T(5).Rows.Find("v1"):q;var rows=QuoteRows(sel,ord,vat);for(int idx=0;idx<QuoteExt.Length;idx++){string p=Path.Combine(root,(ord?"don-":"mon-")+(vat?"gross":"net")+QuoteExt[idx]);QuoteFiles.Write(p,idx,rows);Assert(new FileInfo(p).Length>80);if(idx==1||idx==2){using(var z=ZipFile.OpenRead(p)){string inner=idx==1?"xl/worksheets/sheet1.xml":"word/document.xml";using(var stream=z.GetEntry(inner).Open()){var doc=new XmlDocument();doc.Load(stream);Assert(doc.InnerText.Contains("Khách mẫu") && !doc.InnerText.Contains("Giá vốn"));Assert(doc.InnerText.Contains(vat?"ĐÃ GỒM VAT":"CHƯA GỒM VAT"));if(!ord)Assert(doc.InnerText.Contains("cái"));}}}
// The CSV is read as plain text and must carry the customer and the VAT label.
if(idx==3){string text=File.ReadAllText(p);Assert(text.Contains("Khách mẫu") && text.Contains(vat?"ĐÃ GỒM VAT":"CHƯA GỒM VAT"));}
// The PDF must begin with its 1.4 header.
if(idx==0)Assert(Encoding.ASCII.GetString(File.ReadAllBytes(p)).StartsWith("%PDF-1.4"));}}
// A whole-quote VAT export of BG1 must fail because of its line without a rate.
Reject(()=>QuoteRows(q,true,true));}


/// <summary>
/// Writes the active section through Export as UTF-8 with a byte-order mark.
/// </summary>
void ExportDialog(){using(var d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="Xuong-So.csv"})if(d.ShowDialog(this)==DialogResult.OK){File.WriteAllText(d.FileName,Export(active),new UTF8Encoding(true));status.Text="Đã xuất "+Path.GetFileName(d.FileName);}}

/// <summary>
/// With existing=true the selected row is edited, and the method returns quietly when none is
/// selected; a new row gets a fresh GUID as its ID.
/// </summary>
void Edit(bool existing){var row=existing?Selected():null;if(existing&&row==null)return;
 // The height grows by 44 pixels per input, with room left for the hint and the buttons.
 using(var f=new Form{Text=Names[active][0],Font=Font,ClientSize=new Size(620,Inputs[active]*44+94),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false}){
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=2,RowCount=Inputs[active]+2};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,255));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  // Box i edits column i+1, except the seventh quote input, which is the unit in column 10. New
  // stock movements start with today's date. For the purchase VAT mode, a combo box takes the text
  // box's place in the layout; the unparented text box follows the combo's text, is read like the
  // others, and is disposed with the form.
  var boxes=new TextBox[Inputs[active]];for(int i=0;i<boxes.Length;i++){layout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));int ni=active==5&&i==6?10:i+1;string label=Names[active][ni];layout.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,i);string value=row==null?active==2&&i==0?DateTime.Today.ToString("dd/MM/yyyy",CultureInfo.InvariantCulture):"":S(row,ni);boxes[i]=new TextBox{Text=value,Dock=DockStyle.Fill,Margin=new Padding(4,8,4,4),AccessibleName=label};if(active==2&&i==6){TextBox copy=boxes[i];var vatMode=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=label,Margin=new Padding(4,8,4,4)};vatMode.Items.AddRange(new[]{"","Chưa gồm VAT","Đã gồm VAT","Không tính VAT"});vatMode.SelectedIndex=Math.Max(0,vatMode.Items.IndexOf(value));vatMode.SelectedIndexChanged+=delegate{copy.Text=vatMode.Text;};copy.Text=vatMode.Text;layout.Controls.Add(vatMode,1,i);f.Disposed+=delegate{copy.Dispose();};}else layout.Controls.Add(boxes[i],1,i);}
  string hint="Số ví dụ: 125 000 hoặc 12,5.";if(active==0)hint="Để trống mã NV nếu muốn tạo mã tự động.";
  if(active==5)hint="Thêm nhiều dòng cùng mã báo giá để lập báo giá nhiều món.";var note=new Label{Text=hint,Dock=DockStyle.Fill};layout.Controls.Add(note,0,boxes.Length);layout.SetColumnSpan(note,2);
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};var cancel=new Button{Text="Hủy",DialogResult=DialogResult.Cancel};var save=new Button{Text="Lưu",AutoSize=true};bottom.Controls.Add(cancel);bottom.Controls.Add(save);layout.Controls.Add(bottom,0,boxes.Length+1);layout.SetColumnSpan(bottom,2);
  // Put runs inside Commit, so a validation error keeps the dialog open with the typed values and
  // leaves the data unchanged.
  string id=row==null?Guid.NewGuid().ToString("N"):S(row,0);save.Click+=delegate{try{Commit(()=>Put(active,id,boxes.Select(x=>x.Text).ToArray()));f.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(f,ex.Message,"Kiểm tra dữ liệu");}};f.AcceptButton=save;f.CancelButton=cancel;f.Controls.Add(layout);f.ShowDialog(this);}}

/// <summary>
/// A failed check throws, ending the self-test with the exception written to result.txt.
/// </summary>
static void Assert(bool pass){if(!pass)throw new Exception("Kiểm thử không đạt.");}
/// <summary>
/// Passes only when the action throws ArgumentException; other exception types propagate, and no
/// exception at all also fails.
/// </summary>
static void Reject(Action f){try{f();}catch(ArgumentException){return;}throw new Exception("Dữ liệu không hợp lệ được chấp nhận.");}

/// <summary>
/// Builds sample data through Put in the self-test data folder and checks stock, payroll, pricing,
/// VAT and invoice arithmetic. It then exports, reloads from disk, freezes orders and renders every
/// page.
/// </summary>
void Test(){
 // Receiving 10 and issuing 7 leaves 3, so deleting the receipt or issuing 4 more must be
 // rejected. Payroll for the auto-coded employee is 5 000 000 + 200000 − 100000 − 0 = 5100000.
 // Pricing gives 120000 / 2 / 0.75 = 80000 each, with profit 160000 − 120000 = 40000. BG1 totals
 // 220000 + 10000 = 230000.
 Put(0,"p",new[]{"","Nhân viên mẫu","Thợ"});Put(1,"m",new[]{"VT01","Thép","kg","4"});Put(2,"in",new[]{"16/12/2026","VT01","Nhập","10","","1100","Đã gồm VAT","10"});Put(2,"out",new[]{"16/12/2026","VT01","Xuất","7","","","",""});Assert(Stock("VT01","")==3);Reject(()=>Remove(2,"in"));Reject(()=>Put(2,"bad",new[]{"16/12/2026","VT01","Xuất","4","","","",""}));Put(3,"pay",new[]{"2026-12",S(T(0).Rows[0],1),"5 000 000","200000","100000","0"});Assert(D(T(3).Rows[0],7)==5100000);Put(4,"cost",new[]{"Mẫu","2","100000","20000","25",""});Assert(D(T(4).Rows[0],8)==80000 && D(T(4).Rows[0],9)==40000);Put(5,"q1",new[]{"BG1","Khách mẫu","A","2","100 000","10","cái"});Put(5,"q2",new[]{"BG1","Khách mẫu","B","1","10000","","bộ"});Assert(QuoteTotal("BG1")==230000);
 // Ten units at 1100 including 10 % VAT give gross 11000, net 11000 / 1.1 = 10000 and VAT 1000.
 Assert(D(T(2).Rows.Find("in"),9)==10000 && D(T(2).Rows.Find("in"),10)==1000 && D(T(2).Rows.Find("in"),11)==11000);
 // Make is called directly, so nothing is stored; net pricing at 10 % gives 2000 + 200, and the
 // no-VAT mode gives zero tax.
 string[] calcVat=Make(2,"test",new[]{"16/12/2026","VT01","Nhập","2","","1000","Chưa gồm VAT","10"});Assert(calcVat[8]=="2000" && calcVat[9]=="200" && calcVat[10]=="2200");calcVat=Make(2,"test",new[]{"16/12/2026","VT01","Nhập","2","","1000","Không tính VAT",""});Assert(calcVat[8]=="2000" && calcVat[9]=="0" && calcVat[10]=="2000");
 // BG2 gets a line with a rate so that a complete quote exists for the whole-quote VAT export.
 Put(5,"v1",new[]{"BG2","Khách mẫu","C","1","20000","10","cái"});TestQuoteExport(Path.GetDirectoryName(Dir));
 // An invoice of 229000 with 100000 paid leaves 129000, and its live difference from the 230000
 // quote is −1000.
 Put(6,"inv",new[]{"HD1","BG1","229000","100000"});Assert(D(T(6).Rows[0],5)==129000 && Cell(6,T(6).Rows[0],6)=="-1000");
 // Invoice HD1 refers to BG1, so removing q1 must fail; data and totals must survive a save and
 // reload.
 Reject(()=>Remove(5,"q1"));Assert(CSV("=1")=="\"'=1\"");Save();db=LoadData();Assert(Stock("VT01","")==3 && QuoteTotal("BG1")==230000 && Export(5).Contains("Khách mẫu"));TestQuoteOrder();
 // Visits the dashboard and every section page, checking that each grid shows one row per table
 // row.
 for(int i=-1;i<Names.Length;i++){ShowPage(i);if(i>=0)Assert(grid.Rows.Count==T(i).Rows.Count);}}

DataTable T(int i){return db.Tables[i];}

/// <summary>
/// Returns the first row of section i whose code column matches ignoring case, or null when none
/// does.
/// </summary>
DataRow Lookup(int i,string code){return T(i).AsEnumerable().FirstOrDefault(r=>Eq(S(r,1),code));}

/// <summary>
/// Adds inbound quantities and subtracts every other movement of the material across all dates. The
/// row with the given ID is left out, so an edit or delete can be checked against the rest.
/// </summary>
decimal Stock(string code,string except){return T(2).AsEnumerable().Where(r=>Eq(S(r,2),code) && S(r,0)!=except).Sum(r=>Eq(S(r,3),"Nhập")?D(r,4):-D(r,4));}

/// <summary>
/// Staff, materials and invoices need a code unique within their table; quote codes repeat because
/// one quote spans several rows.
/// </summary>
int Unique(int i){return i==0||i==1||i==6?1:0;}

/// <summary>
/// Returns the stored values for columns 1 and up, with derived amounts appended and numbers as
/// invariant text; broken rules throw ArgumentException. It reads tables but changes none, so Test
/// can call it on its own.
/// </summary>
string[] Make(int i,string id,string[] v){
 // Each cell is limited to 300 characters after trimming; a wrong input count also throws.
 v=v.Select(x=>x.Trim()).ToArray();if(v.Length!=Inputs[i] || v.Any(x=>x.Length>300))throw new ArgumentException("Mỗi ô tối đa 300 ký tự.");
 // The row being edited is skipped, so it may keep its own code.
 if(Unique(i)>0 && T(i).AsEnumerable().Any(r=>S(r,0)!=id && Eq(S(r,1),v[0])))throw new ArgumentException("Mã đã tồn tại.");
 // need names the missing field by its header.
 Action<int> need=delegate(int j){if(v[j]=="")throw new ArgumentException("Thiếu: "+Names[i][j+1]);};
 // num rewrites a field as invariant text, with blank becoming "0".
 Action<int> num=delegate(int j){v[j]=F(N(v[j],true));};
 List<string> stored;
 switch(i){
 // A blank staff code becomes "NV-" followed by eight upper-case hex characters from a new GUID.
 case 0: if(v[0]=="")v[0]="NV-"+Guid.NewGuid().ToString("N").Substring(0,8).ToUpperInvariant();need(1);break;
 // A blank stock threshold is stored as 0.
 case 1: need(0);need(1);need(2);num(3);break;
 case 2:{
  need(0);need(1);DateTime d;if(!DateTime.TryParseExact(v[0],"dd/MM/yyyy",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new ArgumentException("Nhập ngày theo dd/MM/yyyy.");
  if(Lookup(1,v[1])==null)throw new ArgumentException("Chưa có mã vật tư này.");
  // The type is rewritten to its exact spelling so the VAT checks below can compare it exactly.
  if(Eq(v[2],"Nhập"))v[2]="Nhập";else if(Eq(v[2],"Xuất"))v[2]="Xuất";else throw new ArgumentException("Loại phiếu là Nhập hoặc Xuất.");
  decimal q=N(v[3],false);if(q<=0)throw new ArgumentException("Số lượng phải lớn hơn 0.");v[3]=F(q);
  // The new balance must not go below 0. When an edit moves the movement to another material, the
  // old material without this row must not go below 0 either. In Test, 3 in stock and an issue of
  // 4 gives −1 and is rejected.
  var found=T(2).Rows.Find(id);if(Stock(v[1],id)+(v[2]=="Nhập"?q:-q)<0 || (found!=null && !Eq(S(found,2),v[1]) && Stock(S(found,2),id)<0))throw new ArgumentException("Thao tác làm tồn kho âm.");
  if(v[2]=="Xuất" && (v[5]!="" || v[6]!="" || v[7]!=""))throw new ArgumentException("VAT đầu vào chỉ áp dụng phiếu nhập.");
  if(v[5]=="" && (v[6]!="" || v[7]!=""))throw new ArgumentException("Nhập đơn giá mua trước khi chọn VAT.");
  // Without a purchase price, the three VAT amount columns stay blank.
  if(v[5]=="")return v.Concat(new[]{"","",""}).ToArray();
  // The mode must be one of the combo box texts; "Không tính VAT" needs a blank rate and counts as
  // 0 %, and any rate is capped at 100.
  string mode=v[6];if(mode!="Chưa gồm VAT" && mode!="Đã gồm VAT" && mode!="Không tính VAT")throw new ArgumentException("Chọn cách tính VAT đầu vào.");if(mode=="Không tính VAT" && v[7]!="")throw new ArgumentException("Để trống thuế suất khi không tính VAT.");decimal rate=mode=="Không tính VAT"?0m:N(v[7],false);if(rate>100)throw new ArgumentException("Thuế suất không được vượt 100%.");
  // For a net price, 2 × 1000 at 10 % gives net 2000, tax 200 and total 2200. For a VAT-inclusive
  // price, gross 11000 at 10 % gives net 10000, and tax is taken as the difference so net + tax
  // equals gross exactly.
  decimal gross=Vnd(q*N(v[5],false)),net=mode=="Đã gồm VAT"?Vnd(gross/(1+rate/100)):gross,tax=mode=="Đã gồm VAT"?gross-net:Vnd(net*rate/100);num(5);if(v[7]!="")num(7);return v.Concat(new[]{F(net),F(tax),F(net+tax)}).ToArray();}
 case 3:{
  // The month must be exactly yyyy-MM, and an employee may have only one payroll row per month.
  DateTime m;if(!DateTime.TryParseExact(v[0],"yyyy-MM",CultureInfo.InvariantCulture,DateTimeStyles.None,out m))throw new ArgumentException("Nhập tháng theo YYYY-MM.");if(Lookup(0,v[1])==null)throw new ArgumentException("Chưa có mã nhân viên này.");if(T(3).AsEnumerable().Any(r=>S(r,0)!=id && Eq(S(r,2),v[1]) && S(r,1)==v[0]))throw new ArgumentException("Đã có bảng lương của nhân viên trong tháng này.");
  // Net pay is base + bonus − advance − other deductions, and a negative result is rejected.
  for(int j=2;j<6;j++)num(j);decimal net=N(v[2],false)+N(v[3],false)-N(v[4],false)-N(v[5],false);if(net<0)throw new ArgumentException("Thực nhận âm. Kiểm tra số liệu.");stored=v.ToList();stored.Add(F(net));return stored.ToArray();
 }
 // A blank price becomes ceil((materials + extra) / qty / (1 − margin/100)); unit cost is rounded
 // to 2 decimals, and profit uses whichever price applies.
 case 4:{need(0);decimal q=N(v[1],false);if(q<=0)throw new ArgumentException("Số lượng phải lớn hơn 0.");decimal materials=N(v[2],true),extra=N(v[3],true),margin=N(v[4],true);if(margin>=100)throw new ArgumentException("Biên lợi nhuận phải dưới 100%.");decimal price=v[5]==""?Math.Ceiling((materials+extra)/q/(1-margin/100)):N(v[5],false);for(int j=1;j<=4;j++)num(j);if(v[5]!="")num(5);stored=v.ToList();stored.Add(F(Math.Round((materials+extra)/q,2)));stored.Add(F(price));stored.Add(F(price*q-(materials+extra)));return stored.ToArray();}
 case 5:{
  // The unit is the seventh input and is required.
  need(0);need(1);need(2);if(v[6]=="")throw new ArgumentException("Thiếu ĐVT của mặt hàng.");
  // Every row of a quote code must name the same customer, ignoring case.
  if(T(5).AsEnumerable().Any(r=>S(r,0)!=id && Eq(S(r,1),v[0]) && !Eq(S(r,2),v[1])))throw new ArgumentException("Một mã báo giá chỉ dùng cho một khách hàng.");
  // A blank rate counts as 0 here but stays blank in storage.
  decimal q=N(v[3],false);if(q<=0)throw new ArgumentException("Số lượng phải lớn hơn 0.");decimal before=Vnd(q*N(v[4],false)),vat=N(v[5],true);if(vat>100)throw new ArgumentException("VAT không vượt quá 100%.");
  // Stored order: the six typed values, net, VAT, total, then the unit in column 10.
  decimal tax=Vnd(before*vat/100);num(3);num(4);if(v[5]!="")num(5);return v.Take(6).Concat(new[]{F(before),F(tax),F(before+tax),v[6]}).ToArray();}
 // Paid may be blank (0) but not above the invoice. The difference is saved against the current
 // quote total, and Cell recomputes it for display and export.
 case 6:{need(0);need(1);if(Lookup(5,v[1])==null)throw new ArgumentException("Không tìm thấy mã báo giá.");decimal total=N(v[2],false),paid=N(v[3],true);if(paid>total)throw new ArgumentException("Đã thu không được lớn hơn hóa đơn.");num(2);num(3);return v.Concat(new[]{F(total-paid),F(total-QuoteTotal(v[1]))}).ToArray();}
 }
 // Orders have no case here, so their trimmed inputs come back unchanged.
 return v;}
/// <summary>
/// Sums the VAT-inclusive totals of every row with the code, ignoring case; an unknown code gives
/// 0.
/// </summary>
decimal QuoteTotal(string code){return T(5).AsEnumerable().Where(r=>Eq(S(r,1),code)).Sum(r=>D(r,9));}

/// <summary>
/// For staff, materials and quotes, changing a code that payroll, movements or invoices already use
/// is refused.
/// </summary>
void Put(int i,string id,string[] values){string[] v=Make(i,id,values);DataRow row=T(i).Rows.Find(id);if(row!=null && (i==0||i==1||i==5)){if(!Eq(S(row,1),v[0]) && Referenced(i,S(row,1)))throw new ArgumentException("Không đổi mã đã dùng trong chứng từ liên quan.");}
 // The ID goes first; an existing row is overwritten in full through ItemArray.
 var arr=new object[]{id}.Concat(v).ToArray();if(row==null)T(i).Rows.Add(arr);else row.ItemArray=arr;}

/// <summary>
/// Counts payroll rows for staff codes, stock movements for material codes and invoices for quote
/// codes; frozen orders are not consulted, since they keep their own copied values.
/// </summary>
bool Referenced(int i,string code){
 if(i==0)return T(3).AsEnumerable().Any(r=>Eq(S(r,2),code));
 if(i==1)return T(2).AsEnumerable().Any(r=>Eq(S(r,2),code));
 if(i==5)return T(6).AsEnumerable().Any(r=>Eq(S(r,2),code));
 return false;}

/// <summary>
/// An unknown ID is ignored. Removing a movement must leave the material's remaining stock at 0 or
/// more. Cell recomputes the invoice difference from the live quote total and returns the stored
/// text for every other column.
/// </summary>
void Remove(int i,string id){DataRow r=T(i).Rows.Find(id);if(r==null)return;if(Referenced(i,S(r,1)))throw new ArgumentException("Không thể xóa chứng từ hoặc mã đã được dùng ở mục khác.");if(i==2 && Stock(S(r,2),id)<0)throw new ArgumentException("Xóa dòng này làm tồn kho âm.");T(i).Rows.Remove(r);}string Cell(int i,DataRow r,int j){if(i==6 && j==6)return F(D(r,3)-QuoteTotal(S(r,2)));return S(r,j);}
/// <summary>
/// Writes a header from the section's column names, then one line per row, with every cell passed
/// through CSV.
/// </summary>
string Export(int i){var sb=new StringBuilder(string.Join(",",Names[i].Skip(1).Select(CSV))+Environment.NewLine);foreach(DataRow row in T(i).Rows)sb.AppendLine(string.Join(",",Enumerable.Range(1,Names[i].Length-1).Select(j=>CSV(Cell(i,row,j)))));return sb.ToString();}

}
