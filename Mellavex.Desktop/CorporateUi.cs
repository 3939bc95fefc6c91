/*
 * Restyles existing Windows Forms screens at run time without changing their designer code. Apply
 * walks a form's control tree, styles every control, then rearranges particular screens, picked by
 * form type name and by control Name, into new layout panels. Each rearranged area gets Resize or
 * VisibleChanged handlers that reflow it. LineIcon draws the line glyphs used on buttons, menus
 * and pictures. Static state is shared by every form: the Applied set keeps a form from being
 * processed twice, and the Terms map rewrites captions.
 */
using System; using System.Collections.Generic; using System.Data; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.Linq; using System.Reflection; using System.Text.RegularExpressions; using System.Windows.Forms;

namespace Mellavex.Desktop{public static class CorporateUi{public static readonly Color Background=Brand.Background,Selection=Brand.Selection,Ink=Brand.Ink,Danger=Brand.Error,Success=Color.FromArgb(27,94,32),Information=Color.FromArgb(21,101,192);
/// <summary>
/// Holds each form Apply has processed, so a second call returns at once; the form's Disposed
/// handler removes it and its descendants again.
/// </summary>
static readonly HashSet<Control> Applied=new HashSet<Control>();
 /// <summary>
 /// Maps a trimmed caption to its replacement, ignoring case, so "cüzdan" and "CÜZDAN" both become
 /// "Gelirlerim". Both spellings of the document caption, with and without spaces around the slash,
 /// map to the same text.
 /// </summary>
 static readonly Dictionary<string,string> Terms=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"İş Listesi","Görevlerim"},{"Cüzdan","Gelirlerim"},{"YENİ DOSYA","Yeni Dosya"},{"DOSYA ARA","Dosya Ara"},{"EVRAK EKLE","Evrak Ekle"},{"DOSYAYI TESLİM ET","Dosyayı Teslim Et"},{"ŞİMDİ NE YAPMALIYIM","Şimdi Ne Yapmalıyım?"},{"DOSYA KLASÖRÜNÜ AÇ","Dosya Klasörünü Aç"},{"BELGE GÖSTER / DÜZENLE","Belge İşlemleri"},{"BELGE GÖSTER/DÜZENLE","Belge İşlemleri"}};
/// <summary>
/// Lazy depth-first walk that yields a control before its children, so nested controls come before
/// later siblings. Callers that add or move controls during the walk take a ToArray snapshot first.
/// </summary>
public static IEnumerable<Control> Descendants(Control parent){foreach(Control control in parent.Controls){yield return control;foreach(Control child in Descendants(control)) yield return child;}}
/// <summary>
/// Returns the first control with the exact Name in that depth-first order, or null; a name
/// repeated in two containers resolves to whichever comes first.
/// </summary>
public static Control Find(Control parent,string name){return Descendants(parent).FirstOrDefault(control=>control.Name==name);}
/// <summary>
/// The lookup uses the trimmed text, but a miss returns the input unchanged (null stays null).
/// Example: " Cüzdan " trims to "Cüzdan" and returns "Gelirlerim".
/// </summary>
public static string Term(string text){string result;return Terms.TryGetValue((text??"").Trim(),out result)?result:text;}
/// <summary>
/// Color table for menus: the selected item uses Selection, its border uses Brand.Primary, and the
/// drop-down and image margin use a flat Background with no gradient.
/// </summary>
sealed class CorporateMenuColors:ProfessionalColorTable{public override Color MenuItemSelected{get{return Selection;}}public override Color MenuItemBorder{get{return Brand.Primary;}}public override Color ToolStripDropDownBackground{get{return Background;}}public override Color ImageMarginGradientBegin{get{return Background;}}public override Color ImageMarginGradientMiddle{get{return Background;}}public override Color ImageMarginGradientEnd{get{return Background;}}}
/// <summary>
/// Order matters: the form is marked applied first, then each existing descendant is styled, and
/// only afterwards are the screen-specific helpers run. Controls those helpers create are therefore
/// unstyled unless they call Style themselves. ContextMenuStrips are not in the Controls tree, so
/// they are found by reading every instance field of the form. The label1 header is recolored only
/// when its parent is under 100 px tall, and three form types skip this step.
/// </summary>
public static void Apply(Form form){if(Applied.Contains(form)) return;Applied.Add(form);form.Disposed+=delegate{foreach(Control control in Descendants(form).ToArray()) Applied.Remove(control);Applied.Remove(form);};form.BackColor=Background;foreach(Control control in Descendants(form).ToArray())Style(control);foreach(FieldInfo field in form.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)){ContextMenuStrip strip=field.GetValue(form) as ContextMenuStrip;if(strip!=null)StyleMenu(strip);}if(form.GetType().Name=="YeniTaraf")EntryForms.PrepareParty(form);if(form.GetType().Name=="YeniDosya")EntryForms.PrepareCase(form);if(form.GetType().Name!="islistesi" && form.GetType().Name!="YeniTaraf" && form.GetType().Name!="YeniDosya"){Control header=Find(form,"label1");if(header!=null && header.Parent!=null && header.Parent.Height<100){header.Parent.BackColor=Brand.Navy;header.BackColor=Brand.Navy;header.ForeColor=Color.White;}}if(form.GetType().Name=="UzlastirmaTeklifFormu"){Button open=Find(form,"button4") as Button;if(open!=null)open.Text="Belgeyi Aç";}
 // On the settings form, four tab pages are removed by name and the first remaining page is
 // selected.
 if(form.GetType().Name=="Ayarlar"){TabControl tabs=Descendants(form).OfType<TabControl>().FirstOrDefault();
 if(tabs!=null){TabPage[] removedPages=tabs.TabPages.Cast<TabPage>().Where(page=>page.Name=="tabPage1" || page.Name=="tabPage3" || page.Name=="tabPage5" || page.Name=="tabPage6").ToArray();
 // Removed pages are no longer children of the form, so disposing the form would not reach them.
 // Each one is disposed from the form's Disposed event instead. The loop-local variable gives each
 // handler its own page.
 for(int i=0;i<removedPages.Length;i++){TabPage page=removedPages[i];tabs.TabPages.Remove(page);form.Disposed+=delegate{page.Dispose();};}
 if(tabs.TabPages.Count>0) tabs.SelectedIndex=0;}}
 // On the main form, panel1 is moved to the form's top level and docked left at 104 px, scrolling
 // once content passes 440 px. The first five nav buttons stack at y = 6 + i*78, so the fifth sits
 // at 318. The last two become 30x28 icon buttons at y 406, with their caption moved to
 // AccessibleName. Each Paint handler clears to navy and draws its own glyph and caption over the
 // default drawing. The helpers run after this, in the order listed.
 if(form.GetType().Name=="islistesi"){Control nav=Find(form,"panel1");if(nav!=null){form.Controls.Add(nav);nav.Dock=DockStyle.Left;nav.Width=104;ScrollableControl scroll=nav as ScrollableControl;if(scroll!=null){scroll.AutoScroll=true;scroll.AutoScrollMinSize=new Size(0,440);}nav.BackColor=Brand.Navy;foreach(Control control in Descendants(nav)){control.BackColor=Brand.Navy;control.ForeColor=Color.White;PictureBox picture=control as PictureBox;if(picture!=null && picture.Width>=24){string caption=Descendants(picture.Parent).OfType<Label>().Select(label=>label.Text).FirstOrDefault()??"Görevlerim";Image icon=LineIcon(caption,Math.Min(picture.Width,48),Color.White);picture.Image=icon;picture.SizeMode=PictureBoxSizeMode.Zoom;picture.Disposed+=delegate{icon.Dispose();};}}string[] names={"button11","button3","button30","button4","button5","button1","button2"};string[] labels={"Görevlerim","Dosya","Tebligatlar","Şablonlar","Gelirlerim","Ayarlar","Hakkında"};for(int i=0;i<names.Length;i++){Button button=Find(form,names[i]) as Button;if(button==null)continue;if(i<5)button.SetBounds(4,6+i*78,80,76);else button.SetBounds(i==5?10:48,406,30,28);button.Text=labels[i];button.BackgroundImage=null;button.Image=LineIcon(labels[i],i<5?32:18,Color.White);button.TextImageRelation=TextImageRelation.ImageAboveText;button.Font=new Font("Segoe UI",i<5?9.5f:8f);if(i>=5){button.Text="";button.AccessibleName=labels[i];}string caption=labels[i];bool compact=i>=5;Image glyph=LineIcon(caption,compact?18:32,Color.White);button.Paint+=delegate(object sender,PaintEventArgs args){args.Graphics.Clear(Brand.Navy);args.Graphics.DrawImage(glyph,(button.Width-glyph.Width)/2,compact?(button.Height-glyph.Height)/2:16);if(!compact)TextRenderer.DrawText(args.Graphics,caption,button.Font,new Rectangle(2,55,button.Width-4,button.Height-55),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.WordBreak);};button.Disposed+=delegate{glyph.Dispose();};}}ReplaceSectionHeadings(form);FitContent(form);PrepareFileMenu(form);foreach(string name in new[]{"button12","button13"}){Button action=Find(form,name) as Button;if(action!=null){action.Text=name=="button12"?"Yeni Dosya":"Dosya Ara";action.Size=new Size(112,40);action.Image=null;action.TextAlign=ContentAlignment.MiddleCenter;if(action.Parent!=null){action.Left=6;action.Width=Math.Max(90,action.Parent.ClientSize.Width-12);}}}foreach(string name in new[]{"label28","label29"}){Label money=Find(form,name) as Label;if(money!=null){money.TextChanged+=delegate{FormatMoneyLabel(money);};FormatMoneyLabel(money);}}AddSearch(form);PrepareTaskToolbar(form);OrganizeDocumentMenu(form);PrepareCaseLayout(form);PrepareNotifications(form);}
 }
 /// <summary>
 /// Acts only on text ending in " TL" whose prefix parses under tr-TR. For example "1.234,5 TL"
 /// becomes "1.234,50 ₺". Setting Text fires TextChanged again, but the new text no longer ends in
 /// " TL", so the second pass changes nothing.
 /// </summary>
 static void FormatMoneyLabel(Label label){decimal amount;if(label.Text.EndsWith(" TL",StringComparison.Ordinal) && decimal.TryParse(label.Text.Substring(0,label.Text.Length-3),NumberStyles.Number,CultureInfo.GetCultureInfo("tr-TR"),out amount))label.Text=amount.ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺";}
 /// <summary>
 /// For each named panel that exists, grids and group boxes are stretched to the panel width minus
 /// 24, at least 200. Labels starting at x 90 or more are pulled back to 16. The same fit runs
 /// again on every Resize.
 /// </summary>
 static void FitContent(Form form){foreach(string name in new[]{"panelana","panelcuzdan","panelTebligatlar","paneldosyaTebligatlar","panelsablon"}){Control panel=Find(form,name);if(panel==null)continue;Action fit=delegate{foreach(Control child in panel.Controls){if(child is DataGridView || child is GroupBox){child.Left=12;child.Width=Math.Max(200,panel.ClientSize.Width-24);}else if(child is Label && child.Left>=90)child.Left=16;}
 // The first grid fills down to 12 px above the panel's bottom, at least 120. Example: a client
 // height of 600 with the grid at top 100 gives a height of 488.
 DataGridView grid=panel.Controls.OfType<DataGridView>().FirstOrDefault();if(grid!=null)grid.Height=Math.Max(120,panel.ClientSize.Height-grid.Top-12);
 // In the income panel the first group box is pinned 12 px above the bottom, 172 px tall, with its
 // top at least 180. The grid sits between y 84 and 12 px above the box. Example: at a height of
 // 700 the box top is 516 and the grid height is 420.
 if(name=="panelcuzdan"){GroupBox summary=panel.Controls.OfType<GroupBox>().FirstOrDefault();if(summary!=null){summary.Height=172;summary.Top=Math.Max(180,panel.ClientSize.Height-summary.Height-12);if(grid!=null){grid.Top=84;grid.Height=Math.Max(80,summary.Top-grid.Top-12);}}
 // These two labels are found anywhere on the form, not only inside the panel, and are
 // repositioned on every fit.
 Control incomeLabel=Find(form,"label22"),expenseLabel=Find(form,"label36");if(incomeLabel!=null)incomeLabel.Top=16;if(expenseLabel!=null){expenseLabel.Top=46;expenseLabel.Width=Math.Max(240,panel.ClientSize.Width-32);}}};panel.Resize+=delegate{fit();};fit();}}
 /// <summary>
 /// Moves the case-detail cards into three equal TopDown flow columns inside a new table that fills
 /// paneldosya. The 64 px top padding leaves the strip above free. Small pictures on a card's right
 /// side are anchored right so they follow the card's edge when it widens.
 /// </summary>
 static void PrepareCaseLayout(Form form){Panel detail=Find(form,"paneldosya") as Panel;if(detail==null)return;TableLayoutPanel columns=new TableLayoutPanel{Name="MellavexCaseColumns",Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Padding=new Padding(12,64,12,12),BackColor=Background};for(int i=0;i<3;i++)columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333333f));string[][] groups={new[]{"panel2","panel5","panel6"},new[]{"panel35","button48","button49"},new[]{"pictureBox29","pictureBox30","panel7"}};for(int i=0;i<groups.Length;i++){FlowLayoutPanel column=new FlowLayoutPanel{Name="MellavexCaseColumn"+i,Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Margin=new Padding(4)};columns.Controls.Add(column,i,0);foreach(string name in groups[i]){Control card=Find(detail,name);if(card==null)continue;foreach(Control child in card.Controls)if(child is PictureBox && child.Width<=64 && child.Left>180)child.Anchor=AnchorStyles.Top|AnchorStyles.Right;
 Button action=card as Button;if(action!=null){action.TextAlign=ContentAlignment.MiddleCenter;action.AutoEllipsis=true;}
 // Docking is cleared so the flow panel positions the card; the bottom margin spaces cards 12 px
 // apart.
 card.Dock=DockStyle.None;card.Anchor=AnchorStyles.Top|AnchorStyles.Left;card.Margin=new Padding(0,0,0,12);column.Controls.Add(card);}
 // Each card gets the column width minus the scrollbar width and 4 px, at least 180. Grids, wide
 // pictures and wide text boxes inside the card then stretch to 8 px from its right edge and are
 // anchored to follow it. The fit runs on column resize and on every visibility change.
 Action fit=delegate{foreach(Control card in column.Controls){card.Width=Math.Max(180,column.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-4);foreach(Control child in card.Controls)if(child is DataGridView || (child is PictureBox && child.Width>180) || (child is TextBoxBase && child.Width>200)){child.Width=Math.Max(60,card.ClientSize.Width-child.Left-8);child.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;}}};column.Resize+=delegate{fit();};column.VisibleChanged+=delegate{fit();};fit();}
 // BringToFront puts the new table above the remaining children of paneldosya.
 detail.Controls.Add(columns);columns.BringToFront();
 // Each action popup is kept 12 px from the right edge at y 64. When it is taller than the panel's
 // client height minus 76, it gets scrolling and is shrunk to that height, at least 200. It is
 // raised above the columns only while visible.
 foreach(string name in new[]{"panelEvrakEkle","panelDosyayiTeslimEt","panel22"}){Control popup=Find(detail,name);if(popup==null)continue;Action position=delegate{popup.Left=Math.Max(0,detail.ClientSize.Width-popup.Width-12);popup.Top=64;if(popup.Height>detail.ClientSize.Height-76){ScrollableControl scroll=popup as ScrollableControl;if(scroll!=null)scroll.AutoScroll=true;popup.Height=Math.Max(200,detail.ClientSize.Height-76);}if(popup.Visible)popup.BringToFront();};popup.VisibleChanged+=delegate{position();};detail.Resize+=delegate{position();};}}
 /// <summary>
 /// In the notification list the refresh button sits 48 px from the right at y 80, and the search
 /// box sits to its left. Example: at a width of 800 the refresh x is 752, the search x is 470 and
 /// its width is 270, the width being clamped between 100 and 270.
 /// </summary>
 static void PrepareNotifications(Form form){Control list=Find(form,"panelTebligatlar");if(list!=null){Action fit=delegate{Control search=Find(list,"textBox2"),refresh=Find(list,"button32");if(refresh!=null)refresh.SetBounds(Math.Max(12,list.ClientSize.Width-48),80,32,28);if(search!=null)search.SetBounds(Math.Max(120,list.ClientSize.Width-330),82,Math.Min(270,Math.Max(100,list.ClientSize.Width-180)),24);};list.Resize+=delegate{fit();};list.VisibleChanged+=delegate{fit();};fit();}
 // The notification detail becomes a 160 px header row over a filling row of three equal columns.
 Panel detail=Find(form,"paneldosyaTebligatlar") as Panel;if(detail==null)return;TableLayoutPanel layout=new TableLayoutPanel{Name="MellavexNotificationLayout",Dock=DockStyle.Fill,Padding=new Padding(12,24,12,12),ColumnCount=3,RowCount=2};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,160));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));for(int i=0;i<3;i++)layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333333f));
 // groupBox2 moves into a scrolling header with its inner panel and grid docked to fill; its width
 // follows the header minus 4, at least 200.
 Panel header=new Panel{Dock=DockStyle.Fill,AutoScroll=true};Control summary=Find(detail,"groupBox2");if(summary!=null){header.Controls.Add(summary);summary.Location=Point.Empty;summary.Height=154;Control summaryPanel=Find(summary,"panel29");if(summaryPanel!=null)summaryPanel.Dock=DockStyle.Fill;DataGridView grid=Find(summary,"dataGridView12") as DataGridView;if(grid!=null)grid.Dock=DockStyle.Fill;header.Resize+=delegate{summary.Width=Math.Max(200,header.ClientSize.Width-4);};}
 // panel47 is rebuilt as one column: richTextBox7 fills the stretching row and the two buttons
 // take fixed 44 px rows. Index 0 is the rich text box and so is never a Button, which is why only
 // indices 1 and 2 receive the two captions.
 Control actions=Find(detail,"panel47");if(actions!=null){TableLayoutPanel side=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(4)};side.RowStyles.Add(new RowStyle(SizeType.Percent,100));side.RowStyles.Add(new RowStyle(SizeType.Absolute,44));side.RowStyles.Add(new RowStyle(SizeType.Absolute,44));string[] names={"richTextBox7","button47","button33"};for(int i=0;i<names.Length;i++){Control child=Find(actions,names[i]);if(child!=null){side.Controls.Add(child,0,i);child.Dock=DockStyle.Fill;Button action=child as Button;if(action!=null){action.TextAlign=ContentAlignment.MiddleCenter;action.AutoEllipsis=true;action.Text=i==1?"Tebligatlar Klasörünü Aç":"Bilgisayarıma Kaydet";}}}actions.Controls.Add(side);actions.Dock=DockStyle.Fill;side.BringToFront();}
 // Sections move into the bottom-row columns at the column width minus 22, at least 180. panel36
 // alone also stretches to the column height minus 12, at least 200. Grids and wide pictures
 // inside each section stretch to 8 px from its right edge.
 layout.Controls.Add(header,0,0);layout.SetColumnSpan(header,3);string[][] groups={new[]{"panel51","panel30"},new[]{"panel50","panel49","panel31"},new[]{"panel36"}};for(int i=0;i<groups.Length;i++){FlowLayoutPanel column=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=false,FlowDirection=FlowDirection.TopDown,Margin=new Padding(4)};layout.Controls.Add(column,i,1);foreach(string name in groups[i]){Control section=Find(detail,name);if(section==null)continue;foreach(Control child in section.Controls)if(child is PictureBox && child.Width<80 && child.Left>180)child.Anchor=AnchorStyles.Top|AnchorStyles.Right;column.Controls.Add(section);section.Margin=new Padding(0,0,0,12);}Action fit=delegate{foreach(Control section in column.Controls){section.Width=Math.Max(180,column.ClientSize.Width-22);if(section.Name=="panel36")section.Height=Math.Max(200,column.ClientSize.Height-12);foreach(Control child in section.Controls)if(child is DataGridView || (child is PictureBox && child.Width>180)){child.Width=Math.Max(80,section.Width-child.Left-8);child.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;}}};column.Resize+=delegate{fit();};fit();}
 detail.Controls.Add(layout);layout.BringToFront();
 // Whenever the notification detail becomes visible, the case detail is hidden and the
 // notification detail is raised. The download progress panel is centered and raised each time it
 // appears.
 Control progress=Find(detail,"panelEvraklarIndiriliyor");detail.VisibleChanged+=delegate{if(!detail.Visible)return;Control caseDetail=Find(form,"paneldosya");if(caseDetail!=null)caseDetail.Visible=false;detail.BringToFront();};if(progress!=null)progress.VisibleChanged+=delegate{if(progress.Visible){progress.Left=Math.Max(0,(detail.Width-progress.Width)/2);progress.Top=Math.Max(0,(detail.Height-progress.Height)/2);progress.BringToFront();}};}
 /// <summary>
 /// Opens the task view by simulating a click on button11; does nothing if no such button exists.
 /// </summary>
 public static void ActivateTasks(Form form){Button tasks=Find(form,"button11") as Button;if(tasks!=null)tasks.PerformClick();}
 /// <summary>
 /// Moves six filter buttons into a new top toolbar as 34x32 icon buttons. Their full caption goes
 /// into a tooltip and AccessibleName, and each Paint draws the glyph at (6,5) on white. textBox1
 /// joins the toolbar but stays hidden, and label1 moves down to y 92. The shared ToolTip is
 /// disposed with the form.
 /// </summary>
 static void PrepareTaskToolbar(Form form){Control main=Find(form,"panelana");if(main==null)return;FlowLayoutPanel toolbar=new FlowLayoutPanel{Name="MellavexTaskToolbar",Dock=DockStyle.Top,Height=42,Padding=new Padding(8,4,8,4),BackColor=Background,WrapContents=false};string[] names={"button19","button6","button7","button8","button9","button10"};string[] labels={"Tüm dosyalar","Devam eden görevler","Tamamlanan görevler","Mahkeme dosyaları","Savcılık dosyaları","Gelişmiş dosya arama"};ToolTip tips=new ToolTip();for(int i=0;i<names.Length;i++){Button button=Find(form,names[i]) as Button;if(button==null)continue;string label=labels[i];button.Size=new Size(34,32);button.Margin=new Padding(3,0,3,0);button.AccessibleName=label;tips.SetToolTip(button,label);Bitmap glyph=LineIcon(label,22,Brand.Navy);button.Paint+=delegate(object sender,PaintEventArgs args){args.Graphics.Clear(Color.White);args.Graphics.DrawImage(glyph,6,5);};button.Disposed+=delegate{glyph.Dispose();};toolbar.Controls.Add(button);}Control search=Find(form,"textBox1");if(search!=null){search.Width=260;search.Margin=new Padding(8,4,0,0);toolbar.Controls.Add(search);search.Visible=false;}main.Controls.Add(toolbar);Control date=Find(form,"label1");if(date!=null)date.Top=92;form.Disposed+=delegate{tips.Dispose();};}
 /// <summary>
 /// Each item calls the private click handler of its button on panel20 (button12 new case, button13
 /// case search) by name, with the file button as sender. The named method must exist, or the
 /// click throws.
 /// </summary>
 static void PrepareFileMenu(Form form){Button file=Find(form,"button3") as Button;if(file==null)return;ContextMenuStrip menu=new ContextMenuStrip();string[] labels={"Yeni Dosya","Dosya Ara"},handlers={"button12_Click","button13_Click"};for(int i=0;i<labels.Length;i++){string handler=handlers[i];ToolStripMenuItem item=new ToolStripMenuItem(labels[i]);item.Click+=delegate{form.GetType().GetMethod(handler,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(form,new object[]{file,EventArgs.Empty});};menu.Items.Add(item);}StyleMenu(menu);file.Click+=delegate{Control right=Find(form,"panel20");if(right!=null)right.Visible=false;menu.Show(file,new Point(file.Width,0));};form.Disposed+=delegate{menu.Dispose();};}
 /// <summary>
 /// Header cells (index -1) are skipped. Rows are striped by index parity, overriding the grid's
 /// alternating style. Columns whose lowercased tr-TR header contains "kalan" color integer values:
 /// 0 or less gets Danger on light red, 1 to 7 gets amber on light yellow. Money columns show tr-TR
 /// N2 with "₺"; for example 1500 becomes "1.500,00 ₺". FormattingApplied tells the grid to keep
 /// the converted value.
 /// </summary>
 static void FormatCell(object sender,DataGridViewCellFormattingEventArgs args){DataGridView grid=(DataGridView)sender;if(args.ColumnIndex<0 || args.RowIndex<0)return;DataGridViewColumn column=grid.Columns[args.ColumnIndex];string name=column.HeaderText.ToLower(CultureInfo.GetCultureInfo("tr-TR"));args.CellStyle.ForeColor=Ink;args.CellStyle.SelectionBackColor=Selection;args.CellStyle.SelectionForeColor=Ink;args.CellStyle.BackColor=args.RowIndex%2==0?Color.White:Color.FromArgb(236,242,247);int days;if(name.Contains("kalan") && int.TryParse(Convert.ToString(args.Value),out days)){args.CellStyle.ForeColor=days<=0?Danger:days<=7?Color.FromArgb(145,79,0):Ink;if(days<=7)args.CellStyle.BackColor=days<=0?Color.FromArgb(255,235,238):Color.FromArgb(255,248,225);}if(name.Contains("ücret") || name.Contains("tutar") || name.Contains("kazanç")){decimal amount;if(decimal.TryParse(Convert.ToString(args.Value),NumberStyles.Number,CultureInfo.GetCultureInfo("tr-TR"),out amount)){args.Value=amount.ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺";args.FormattingApplied=true;args.CellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}}}
 /// <summary>
 /// A button with blank text gets "×" if it is button14, otherwise a generic icon sized from its
 /// height minus 4, clamped to 12–24 px. "KAYDET 2/5" becomes "Tarafı kaydet (2/5)": Substring(7)
 /// drops "KAYDET" and one whitespace character, and Trim removes any extra spaces the pattern
 /// allowed.
 /// </summary>
 public static void Style(Control control){if(control is Label || control is Button || control is CheckBox || control is RadioButton || control is GroupBox)control.Text=Term(control.Text);if(control is Label || control is Button || control is CheckBox || control is RadioButton || control is GroupBox || control is ListControl || control is TextBoxBase || control is DateTimePicker)control.Font=new Font("Segoe UI",control is TextBoxBase || control is ComboBox?10f:9.5f,control.Font.Bold?FontStyle.Bold:FontStyle.Regular);if(control is Panel || control is TabPage || control is GroupBox){control.BackColor=Background;control.ForeColor=Ink;}Label label=control as Label;if(label!=null){label.ForeColor=Ink;if(label.BackColor.A!=0)label.BackColor=Background;label.AutoEllipsis=true;}Button button=control as Button;if(button!=null){button.UseVisualStyleBackColor=false;button.BackColor=Brand.Primary;button.ForeColor=Color.White;button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=0;button.FlatAppearance.MouseOverBackColor=Color.FromArgb(35,108,165);button.Image=null;button.TextImageRelation=TextImageRelation.ImageBeforeText;button.BackgroundImage=null;if(String.IsNullOrWhiteSpace(button.Text)){button.Text=button.Name=="button14"?"×":"";if(button.Text=="")button.Image=LineIcon("İşlem",Math.Min(24,Math.Max(12,button.Height-4)),Color.White);}if(button.Text.Trim()=="X" || button.Text.Trim()=="×")button.BackColor=Danger;if(Regex.IsMatch(button.Text,"^KAYDET\\s+\\d+/\\d+$",RegexOptions.IgnoreCase))button.Text="Tarafı kaydet ("+button.Text.Substring(7).Trim()+")";if(button.Text=="KAYDET VE DEVAM ET")button.Text="Kaydet ve Devam Et";}if(control is TextBoxBase || control is ComboBox || control is CheckedListBox){control.BackColor=Color.White;control.ForeColor=Ink;}if(control is CheckBox || control is RadioButton){control.BackColor=Background;control.ForeColor=Ink;}DataGridView grid=control as DataGridView;if(grid!=null)StyleGrid(grid);ToolStrip menu=control as ToolStrip;if(menu!=null)StyleMenu(menu);}
 /// <summary>
 /// Header colors are set in ColumnHeadersDefaultCellStyle and also forced in CellPainting. For the
 /// header row (RowIndex -1) the handler sets navy and white, paints every part itself and marks
 /// the event handled. Cell formatting is delegated to FormatCell.
 /// </summary>
 public static void StyleGrid(DataGridView grid){grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.EnableHeadersVisualStyles=false;grid.Font=new Font("Segoe UI",10f);grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Brand.Navy,ForeColor=Color.White,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),WrapMode=DataGridViewTriState.True,SelectionBackColor=Brand.Navy,SelectionForeColor=Color.White};grid.DefaultCellStyle=new DataGridViewCellStyle{Font=grid.Font,BackColor=Color.White,ForeColor=Ink,SelectionBackColor=Selection,SelectionForeColor=Ink,Padding=new Padding(4,3,4,3)};grid.AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(236,242,247),ForeColor=Ink};grid.RowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=Ink};grid.ColumnHeadersHeight=44;grid.RowTemplate.Height=34;grid.GridColor=Color.FromArgb(220,228,236);grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.CellFormatting+=FormatCell;grid.CellPainting+=delegate(object sender,DataGridViewCellPaintingEventArgs args){if(args.RowIndex!=-1)return;args.CellStyle.BackColor=Brand.Navy;args.CellStyle.ForeColor=Color.White;args.CellStyle.SelectionBackColor=Brand.Navy;args.CellStyle.SelectionForeColor=Color.White;args.Paint(args.ClipBounds,DataGridViewPaintParts.All);args.Handled=true;};}
 /// <summary>
 /// Gives the strip the flat color table and recursively styles every item, including nested
 /// drop-down items.
 /// </summary>
 public static void StyleMenu(ToolStrip menu){menu.Renderer=new ToolStripProfessionalRenderer(new CorporateMenuColors());menu.Font=new Font("Segoe UI",10f);menu.BackColor=Background;menu.ForeColor=Ink;foreach(ToolStripItem item in menu.Items)StyleItem(item);}
 /// <summary>
 /// Captions are rewritten through Term before the icon is chosen, so the glyph matches the new
 /// caption. Separators keep their image, and every submenu gets the same renderer.
 /// </summary>
 static void StyleItem(ToolStripItem item){item.Text=Term(item.Text);item.ForeColor=Ink;item.BackColor=Background;item.Padding=new Padding(6,5,6,5);if(!(item is ToolStripSeparator))item.Image=LineIcon(item.Text,20,Brand.Navy);ToolStripDropDownItem parent=item as ToolStripDropDownItem;if(parent!=null){parent.DropDown.Renderer=new ToolStripProfessionalRenderer(new CorporateMenuColors());foreach(ToolStripItem child in parent.DropDownItems)StyleItem(child);}}
/// <summary>
/// Adds a search bar above the grid's parent area. Typing filters rows through the bound DataView's
/// RowFilter when one can be found. Otherwise it hides non-matching grid rows one by one.
/// </summary>
static void AddSearch(Form main)
{
    DataGridView grid=Find(main,"dataGridView1") as DataGridView;if(grid==null || grid.Parent==null)return;
    FlowLayoutPanel bar=new FlowLayoutPanel{Name="MellavexTaskSearch",Dock=DockStyle.Top,Height=42,Padding=new Padding(8,6,8,4),BackColor=Background};
    bar.Controls.Add(new Label{Text="Görevlerde ara",AutoSize=true,Padding=new Padding(0,5,6,0),ForeColor=Ink});
    TextBox search=new TextBox{Name="MellavexTaskQuery",Width=260,Font=new Font("Segoe UI",10f)};bar.Controls.Add(search);
    // Captured by the handler across keystrokes: the view last filtered and the RowFilter it had
    // when first seen, which is kept and combined with every search.
    DataView activeView=null;string baseFilter="";
    search.TextChanged+=delegate
    {
        // The view is resolved from a bound DataTable's DefaultView, from a DataView bound
        // directly, or, failing both, from a BindingSource whose list is a DataView.
        DataTable data=grid.DataSource as DataTable;DataView view=data==null?grid.DataSource as DataView:data.DefaultView;BindingSource source=grid.DataSource as BindingSource;
        if(view==null && source!=null) view=source.List as DataView;
        if(view!=null)
        {
            // A new view, for example after the grid is rebound, resets the base filter to that
            // view's current RowFilter.
            if(!ReferenceEquals(activeView,view)){activeView=view;baseFilter=view.RowFilter;}
            // Escapes the text for a DataColumn LIKE expression: '[', '%' and '*' are wrapped in
            // brackets and quotes are doubled. For example 50% becomes 50[%] and O'Neil becomes
            // O''Neil.
            string term=search.Text.Replace("[","[[]").Replace("%","[%]").Replace("*","[*]").Replace("'","''");
            // Matches the term anywhere in any column, each converted to a string, with the
            // columns joined by OR; blank input yields no clause.
            string clause=String.IsNullOrWhiteSpace(term)?"":"("+String.Join(" OR ",view.Table.Columns.Cast<DataColumn>().Select(column=>"Convert(["+column.ColumnName+"], 'System.String') LIKE '%"+term+"%'"))+")";
            // Example: a base filter of "Durum='Açık'" with a term of "ali" gives "(Durum='Açık')
            // AND (…LIKE '%ali%'…)". A blank search restores the base filter alone.
            view.RowFilter=String.IsNullOrWhiteSpace(baseFilter)?clause:String.IsNullOrWhiteSpace(clause)?baseFilter:"("+baseFilter+") AND "+clause;
            return;
        }
        // Without a DataView, binding is suspended while rows are hidden, because a bound grid
        // does not allow its current row to be made invisible. The finally block resumes binding
        // even if a row throws.
        CurrencyManager currency=grid.DataSource==null?null:main.BindingContext[grid.DataSource,grid.DataMember] as CurrencyManager;
        try
        {
            if(currency!=null)currency.SuspendBinding();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if(row.IsNewRow)continue;
                // A row stays visible when any cell's text contains the search case-insensitively;
                // null values convert to empty text and match only a blank search.
                row.Visible=String.IsNullOrWhiteSpace(search.Text)||row.Cells.Cast<DataGridViewCell>().Any(cell=>Convert.ToString(cell.Value).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0);
            }
        }
        finally{if(currency!=null)currency.ResumeBinding();}
    };
    // The bar is docked top in the grid's parent, so docking pushes the rest of that parent's
    // content below it.
    grid.Parent.Controls.Add(bar);
}
 static void OrganizeDocumentMenu(Form main)
 {Control panel=Find(main,"panelEvrakEkle");if(panel==null)return;
  // Keys are control Names, so two buttons sharing a name in the panel make ToDictionary throw.
  Dictionary<string,Button> buttons=Descendants(panel).OfType<Button>().ToDictionary(button=>button.Name);
  foreach(Button button in buttons.Values)
  {if(button.Text.IndexOf("20 Gün",StringComparison.OrdinalIgnoreCase)>=0) button.Text="Ek Süre Talebi (+20 gün)";
   // Icons are chosen from the possibly renamed caption and drawn in white on the button.
   button.TextAlign=ContentAlignment.MiddleLeft;button.Image=LineIcon(button.Text,20,Color.White);}
  FlowLayoutPanel categories=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(12),BackColor=Background};
  // The first entry of each group is its heading; the rest are button names, and names missing
  // from the panel are skipped.
  string[][] groups={new[]{"Teklif ve görüşme işlemleri","button27","button36","button35","button28"},
                     new[]{"Rapor ve sonuç işlemleri","button31","button54"},
                     new[]{"Süre ve talimat işlemleri","button43","button37","button44","button45"},
                     new[]{"Mali ve diğer belgeler","button52","button46"}};
  foreach(string[] group in groups)
  {Label title=new Label{Text=group[0],Width=390,Height=32,Font=new Font("Segoe UI",10f,FontStyle.Bold),ForeColor=Brand.Navy,Padding=new Padding(0,8,0,0)};
   categories.Controls.Add(title);
   // Buttons moved here leave the panel's own Controls collection, so the hiding loop below does
   // not reach them.
   foreach(string name in group.Skip(1))if(buttons.TryGetValue(name,out Button button)){button.Size=new Size(390,36);button.Margin=new Padding(0,3,0,3);button.Visible=true;categories.Controls.Add(button);}}
  // Style is called directly because this button is created after Apply's pass over the form.
  Button coverNote=new Button{Name="MellavexAddNotificationCover",Text="Tebligat Üst Yazısı",Size=new Size(390,36),Margin=new Padding(0,3,0,3)};Style(coverNote);
  coverNote.Click+=delegate{NotificationWorkflow.ShowCover(main);};categories.Controls.Add(coverNote);
  // Runs before categories is added, so only the original leftover children are hidden.
  foreach(Control child in panel.Controls)child.Visible=false;
  // The panel height is the form's client height minus 170, capped at 650. Example: 900 gives 650,
  // and 700 gives 530.
  int height=Math.Min(650,main.ClientSize.Height-170);panel.Size=new Size(440,height);panel.Controls.Add(categories);
  // button38 becomes a bottom-docked "Kapat" button added after the hiding loop, so it stays
  // visible.
  Button close;if(buttons.TryGetValue("button38",out close)){close.Dock=DockStyle.Bottom;close.Height=36;close.Text="Kapat";close.Visible=true;panel.Controls.Add(close);}}
 static void ReplaceSectionHeadings(Form form){
 // Maps heading pictures to their section titles; three different pictures share the title "Diğer
 // Evraklar".
 Dictionary<string,string> headings=new Dictionary<string,string>{{"pictureBox5","Taraflar"},{"pictureBox13","Uzlaşma Teklifleri"},
 {"pictureBox16","Uzlaştırma Raporları"},{"pictureBox10","Görüşme Tutanakları"},{"pictureBox20","Diğer Evraklar"},
 {"pictureBox22","Teklif Aşamasında Ret"},{"pictureBox28","Diğer Evraklar"},{"pictureBox33","Diğer Evraklar"},
 {"pictureBox25","Posta Listesi"},{"pictureBox40","Davet Mektupları"},{"pictureBox36","Teklif Formları"},
 {"pictureBox27","Tebligatlar"}};
 foreach(KeyValuePair<string,string> pair in headings){PictureBox heading=Find(form,pair.Key) as PictureBox;
  // Each heading's image is replaced by a bitmap of its own size with the title drawn in navy. The
  // bitmap is disposed with the picture.
  if(heading==null)continue;Bitmap bitmap=new Bitmap(heading.Width,heading.Height);using(Graphics g=Graphics.FromImage(bitmap))using(Font font=new Font("Segoe UI",11f,FontStyle.Bold))using(Brush brush=new SolidBrush(Brand.Navy)){g.Clear(Background);g.DrawString(pair.Value,font,brush,new RectangleF(4,4,bitmap.Width-8,bitmap.Height-4));}
  heading.Image=bitmap;heading.AccessibleName=pair.Value;heading.SizeMode=PictureBoxSizeMode.Normal;heading.Disposed+=delegate{bitmap.Dispose();};}
 string[] add={"pictureBox6","pictureBox12","pictureBox15","pictureBox19","pictureBox9","pictureBox21","pictureBox26","pictureBox32"};
 string[] edit={"pictureBox7","pictureBox11","pictureBox14","pictureBox18","pictureBox8","pictureBox4","pictureBox31"};
 // Add and edit pictures get a 24 px plus or pencil glyph centered by a Paint handler that clears
 // to Background first. The name lists decide which glyph each picture gets.
 foreach(string name in add.Concat(edit)){PictureBox picture=Find(form,name) as PictureBox;if(picture==null)continue;bool isAdd=add.Contains(name);picture.AccessibleName=isAdd?"Ekle":"Düzenle";Image icon=LineIcon(isAdd?"Ekle":"Düzenle",24,Brand.Navy);picture.Paint+=delegate(object sender,PaintEventArgs args){args.Graphics.Clear(Background);args.Graphics.DrawImage(icon,(picture.Width-24)/2,(picture.Height-24)/2);};picture.Disposed+=delegate{icon.Dispose();};}
 Type resourceType=form.GetType().Assembly.GetType("UzlastirmaPro.Properties.Resources");
 PropertyInfo reopenImageProperty=resourceType==null?null:resourceType.GetProperty("dosyayiyenidenac",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
 // The resource image is read and encoded once here; it is null when the resource type or property
 // is absent, and then the comparison below always fails.
 byte[] reopenImage=ImageBytes(reopenImageProperty==null?null:reopenImageProperty.GetValue(null,null) as Image);
 // pictureBox29 always shows the add-document caption. For both pictures, AccessibleName is
 // updated to whatever text was last painted.
 foreach(string name in new[]{"pictureBox29","pictureBox30"}){PictureBox picture=Find(form,name) as PictureBox;
  // Picture 30 shows the reopen caption only while its Image holds the same bytes as the resource
  // image: each read of a resource gives a new object. Otherwise it shows the delivery caption,
  // chosen again on every paint.
  if(picture!=null)picture.Paint+=delegate(object sender,PaintEventArgs args){string text=picture.Name=="pictureBox29"?"Evrak Ekle":reopenImage!=null && picture.Image!=null && reopenImage.SequenceEqual(ImageBytes(picture.Image))?"Dosyayı Yeniden Aç":"Dosyayı Teslim Et";args.Graphics.Clear(Brand.Primary);using(Font font=new Font("Segoe UI",11f,FontStyle.Bold))TextRenderer.DrawText(args.Graphics,text,font,picture.ClientRectangle,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);picture.AccessibleName=text;};}
 Control information=Find(form,"panel8");
 // The panel8 header is painted navy with its caption. The text area ends 120 px before the right
 // edge, at least 50 px wide, leaving room for whatever sits there.
 if(information!=null){information.BackgroundImage=null;information.BackColor=Brand.Navy;information.Paint+=delegate(object sender,PaintEventArgs args){args.Graphics.Clear(Brand.Navy);using(Font font=new Font("Segoe UI",9.5f,FontStyle.Bold))TextRenderer.DrawText(args.Graphics,"Dosya Bilgileri",font,new Rectangle(8,0,Math.Max(50,information.Width-120),information.Height),Color.White,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);};}}
 /// <summary>
 /// Returns null for a null image, otherwise the image encoded to a byte array by ImageConverter.
 /// </summary>
 static byte[] ImageBytes(Image image){return image==null?null:(byte[])new ImageConverter().ConvertTo(image,typeof(byte[]));}
 /// <summary>
 /// Draws on a 32-unit grid scaled to the requested size, so a size of 20 scales by 0.625. The
 /// caller owns and must dispose the returned bitmap.
 /// </summary>
 public static Bitmap LineIcon(string meaning,int size,Color color){Bitmap bitmap=new Bitmap(size,size);using(Graphics g=Graphics.FromImage(bitmap))using(Pen pen=new Pen(color,1.8f)){g.SmoothingMode=SmoothingMode.AntiAlias;g.ScaleTransform(size/32f,size/32f);string text=meaning.ToLower(CultureInfo.GetCultureInfo("tr-TR"));
 // Only "ekle" must match exactly; the other branches test substrings of the tr-TR lowercased
 // text, and the first match wins. So "Dosya Ara" and "Gelişmiş dosya arama" get the magnifier
 // because "ara" is tested before "dosya", while "Savcılık dosyaları" gets the scales. Unmatched
 // text, such as "Görevlerim", falls through to the document glyph.
 if(text=="ekle"){g.DrawLine(pen,16,5,16,27);g.DrawLine(pen,5,16,27,16);}
 else if(text.Contains("gelir") || text.Contains("cüzdan")){g.DrawLines(pen,new[]{new Point(5,5),new Point(5,27),new Point(28,27)});g.DrawLines(pen,new[]{new Point(8,22),new Point(14,16),new Point(19,19),new Point(27,8)});}
 else if(text.Contains("teblig")){g.DrawRectangle(pen,4,7,24,18);g.DrawLines(pen,new[]{new Point(4,7),new Point(16,17),new Point(28,7)});}
 else if(text.Contains("ayar")){g.DrawEllipse(pen,8,8,16,16);g.DrawEllipse(pen,13,13,6,6);for(int i=0;i<8;i++){double angle=i*Math.PI/4;g.DrawLine(pen,16f+(float)Math.Cos(angle)*10f,16f+(float)Math.Sin(angle)*10f,16f+(float)Math.Cos(angle)*14f,16f+(float)Math.Sin(angle)*14f);}}
 else if(text.Contains("hakkında")){g.DrawEllipse(pen,4,4,24,24);g.DrawLine(pen,16,14,16,24);g.DrawLine(pen,16,8,16,10);}
 else if(text.Contains("tamamlanan")){g.DrawLines(pen,new[]{new Point(5,16),new Point(13,24),new Point(28,7)});}
 else if(text.Contains("devam")){g.DrawEllipse(pen,4,4,24,24);g.DrawLines(pen,new[]{new Point(16,8),new Point(16,16),new Point(23,20)});}
 else if(text.Contains("mahkeme") || text.Contains("savcılık")){g.DrawLine(pen,16,4,16,27);g.DrawLine(pen,7,27,25,27);g.DrawLine(pen,5,9,27,9);g.DrawPolygon(pen,new[]{new Point(8,10),new Point(3,20),new Point(13,20)});g.DrawPolygon(pen,new[]{new Point(24,10),new Point(19,20),new Point(29,20)});}
 else if(text.Contains("şablon") || text.Contains("düzenle")){g.DrawPolygon(pen,new[]{new Point(5,27),new Point(7,19),new Point(23,3),new Point(29,9),new Point(13,25)});}
 else if(text.Contains("ara")){g.DrawEllipse(pen,5,4,17,17);g.DrawLine(pen,20,20,28,28);}
 else if(text.Contains("dosya") || text.Contains("klasör")){g.DrawLines(pen,new[]{new Point(4,9),new Point(13,9),new Point(16,12),new Point(28,12),new Point(28,27),new Point(4,27),new Point(4,9)});}
 else {g.DrawRectangle(pen,7,3,19,26);g.DrawLine(pen,11,10,22,10);g.DrawLine(pen,11,16,22,16);g.DrawLine(pen,11,22,19,22);}}
 return bitmap;}
}}
