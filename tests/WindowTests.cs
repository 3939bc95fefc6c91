/*
 * Drives the program's windows (islistesi, Ayarlar, YeniDosya, YeniTaraf, TebligatDuzenle) through
 * their controls and through reflection. The settings field gives every test a fresh workspace,
 * because xUnit builds a new instance for each fact. Joined shows a form, attaches WindowPolicy
 * and then calls RuntimeHost.Join. Workspace.Closing runs an action and returns the matching forms
 * that appeared while it ran, handing each to an optional callback; this is how modal notices and
 * dialogs get answered without a user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Mellavex.Desktop;
using UzlastirmaPro;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>
 /// The engine stand-in's windows with the layer joined, as RuntimeHost joins them behind the gate.
 /// </summary>
 public class WindowTests {
  /// <summary>
  /// Tests read and write keys on this object to prepare or check what the windows store.
  /// </summary>
  readonly ApplicationSettingsBase settings = Workspace.Fresh();
  /// <summary>
  /// Returns the same form so that a using block owns it and disposes it.
  /// </summary>
  static T Joined<T>(T form) where T : Form { Workspace.Show(form); WindowPolicy.Attach(form); RuntimeHost.Join(form); return form; }

  [Fact]
  public void MainWindowAndSettingsAreRestyled() {
   using (var main = Joined(new islistesi())) {
    var nav = Workspace.Find<Panel>(main, "panel1");
    Assert.Same(main, nav.Parent); Assert.Equal(DockStyle.Left, nav.Dock);
    // The navigation buttons keep their control names but get new captions. The settings button is
    // checked through AccessibleName rather than Text.
    Assert.Equal(new[] { "Görevlerim", "Dosya", "Tebligatlar", "Şablonlar", "Gelirlerim" }, new[] { "button11", "button3", "button30", "button4", "button5" }.Select(name => Workspace.Find<Button>(main, name).Text));
    Assert.Equal("Ayarlar", Workspace.Find<Button>(main, "button1").AccessibleName);
    // Clicking the income button fills label28 in Turkish currency form: a dot for thousands, a
    // comma for decimals and the lira sign.
    Workspace.Find<Button>(main, "button5").PerformClick();
    Assert.Equal("1.234,50 ₺", Workspace.Find<Label>(main, "label28").Text);
    var heading = Workspace.Find<PictureBox>(main, "pictureBox5"); Assert.Equal("Taraflar", heading.AccessibleName); Assert.NotNull(heading.Image);
    // The document menu's four categories, each holding its buttons; the last also the cover note.
    var categories = new List<string>();
    // Walks the flow panel in order. Each Label starts a new entry "Name:", and every later
    // control appends "|caption" to the last entry. A non-label before the first label would index
    // -1 and throw.
    foreach (Control item in Workspace.Find<Panel>(main, "panelEvrakEkle").Controls.OfType<FlowLayoutPanel>().Single().Controls) if (item is Label) categories.Add(item.Text + ":"); else categories[categories.Count - 1] += "|" + item.Text;
    Assert.Equal(new[] { "Teklif ve görüşme işlemleri:", "Rapor ve sonuç işlemleri:", "Süre ve talimat işlemleri:", "Mali ve diğer belgeler:" }, categories.Select(category => category.Substring(0, category.IndexOf(':') + 1)));
    // Splitting on "|" and subtracting one gives the number of buttons per category: 4, 2, 4 and
    // 3.
    Assert.Equal(new[] { 4, 2, 4, 3 }, categories.Select(category => category.Split('|').Length - 1));
    // The appended "|" makes Contains match a whole caption rather than the start of a longer one.
    Assert.Contains("|Ek Süre Talebi (+20 gün)|", categories[2] + "|");
    // A completed case's delivery card offers to reopen it, though each read of the engine's image gives a new object.
    Workspace.Execute("UPDATE isler SET is_durum='Tamamlandı' WHERE is_id=1");
    // OpenCase is non-public, so reflection reaches it; case 1 is the row just marked Tamamlandı.
    main.GetType().GetMethod("OpenCase", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, new object[] { 1 });
    // The card is painted into a throwaway bitmap before its AccessibleName is read.
    var delivery = Workspace.Find<PictureBox>(main, "pictureBox30"); using (var bitmap = new Bitmap(delivery.Width, delivery.Height)) delivery.DrawToBitmap(bitmap, delivery.ClientRectangle);
    Assert.Equal("Dosyayı Yeniden Aç", delivery.AccessibleName);
   }
   // The settings window is left with only two tab pages, found on the single TabControl among all
   // its descendants.
   using (var options = Joined(new Ayarlar())) Assert.Equal(new[] { "tabPage2", "tabPage4" }, CorporateUi.Descendants(options).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(page => page.Name));
  }

  [Fact]
  public void LicenceStatusShowsTheGateAndOpensTheActivationDialog() {
   // The gate's state is static, so the finally block resets it for later tests even when an
   // assert fails.
   LicensePolicy.Initialize();
   try {
    using (var main = Joined(new islistesi())) {
     var status = Workspace.Find<Button>(main, "MellavexLicenseStatus");
     // While approval is pending, the status button shows a fixed caption on a red background
     // (170, 48, 48).
     Assert.Equal("Lisans: Lisans onayı bekleniyor (test)", status.Text); Assert.Equal(Color.FromArgb(170, 48, 48), status.BackColor);
     Assert.NotNull(Workspace.Find<Button>(main, "MellavexLoginSecurity"));
     // Clicking the status button must open an ActivationForm, which Closing catches.
     Assert.Contains(Workspace.Closing(form => form is Mellavex.Lisans.Test.ActivationForm, () => status.PerformClick()), form => form is Mellavex.Lisans.Test.ActivationForm);
    }
   } finally { Workspace.ResetLicence(); }
  }

  [Fact]
  public void TaskSearchIsLiteralAndKeepsTheGridsOwnFilter() {
   // The two rows differ only after "A-50". A literal search for "50%" matches only A-50%, whereas
   // treating % as a wildcard would also match A-500.
   Workspace.Execute("INSERT INTO isler (is_dosya_no,is_ek2,is_birim) VALUES ('A-50%','1','Mahkeme'),('A-500','1','Mahkeme')");
   using (var main = Joined(new islistesi())) {
    // button8 sets the grid's own filter, which the asserts below show as Birim = 'Mahkeme'.
    Workspace.Find<Button>(main, "button8").PerformClick();
    var view = ((DataTable)Workspace.Find<DataGridView>(main, "dataGridView1").DataSource).DefaultView; var search = Workspace.Find<TextBox>(main, "MellavexTaskQuery");
    search.Text = "50%";
    Assert.Equal(new[] { "A-50%" }, view.Cast<DataRowView>().Select(row => row["Dosya No"]));
    // Clearing the search must give back exactly the button's filter, with both inserted rows
    // visible.
    search.Text = "";
    Assert.Equal("Birim = 'Mahkeme'", view.RowFilter); Assert.Equal(2, view.Count);
    // A search after another filter starts over from that filter alone.
    Workspace.Find<Button>(main, "button19").PerformClick(); search.Text = "2026/";
    // The DataSource is read again rather than reusing view, since the new filter may have bound
    // another table.
    Assert.Equal(new[] { "2026/101" }, ((DataTable)Workspace.Find<DataGridView>(main, "dataGridView1").DataSource).DefaultView.Cast<DataRowView>().Select(row => row["Dosya No"]));
   }
  }

  [Fact]
  public void FileMenuReachesTheEngineHandlers() {
   using (var main = Joined(new islistesi())) {
    var file = Workspace.Find<Button>(main, "button3");
    // Click handlers are stored in Component.Events under a private static key. Its field name
    // differs between runtimes, so both ClickEvent and EventClick are tried.
    var key = typeof(Control).GetFields(BindingFlags.Static | BindingFlags.NonPublic).First(field => field.Name == "ClickEvent" || field.Name == "EventClick").GetValue(null);
    var click = ((EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(file))[key];
    // The menu is found as a public field on a handler's target object, and Single demands exactly
    // one ContextMenuStrip there.
    var menu = click.GetInvocationList().Select(handler => handler.Target).SelectMany(target => target.GetType().GetFields().Select(field => field.GetValue(target))).OfType<ContextMenuStrip>().Single();
    // The first item opens YeniDosya for a new file and sets kullanici_dosya_duzenle_id to -1.
    Assert.Contains(Workspace.Closing(form => form is YeniDosya, () => menu.Items[0].PerformClick()), form => form is YeniDosya);
    Assert.Equal("-1", settings["kullanici_dosya_duzenle_id"]);
    // The second item reveals textBox1 on the main window.
    menu.Items[1].PerformClick();
    Assert.True(Workspace.Find<TextBox>(main, "textBox1").Visible);
   }
  }

  [Fact]
  public void NewCaseFormIsReflowed() {
   using (var entry = Joined(new YeniDosya())) {
    var layout = Workspace.Find<TableLayoutPanel>(entry, "MellavexEntryLayout");
    // The entry fields are moved into MellavexEntryLayout, so textBox1's parent is the layout
    // rather than the form.
    Assert.Same(layout, Workspace.Find<TextBox>(entry, "textBox1").Parent);
    Assert.Equal("Kaydet ve Devam Et", Workspace.Find<Button>(entry, "button1").Text);
   }
  }

  [Fact]
  public void PartyFormChecksIdentityAndKeepsEachKindsValues() {
   using (var party = Joined(new YeniTaraf())) {
    // 10000000079 fails the identity check and 10000000078, differing only in the last digit,
    // passes.
    var identity = Workspace.Find<TextBox>(party, "textBox2"); identity.Text = "10000000079";
    // valid starts true, so the later assert proves ValidateParty really returned false.
    bool valid = true;
    // A failed check shows a notice titled with the product name and tints the field pink (255,
    // 235, 238).
    Assert.NotEmpty(Workspace.Closing(form => form.Text == Brand.ProductName, () => valid = EntryForms.ValidateParty(party)));
    Assert.False(valid); Assert.Equal(Color.FromArgb(255, 235, 238), identity.BackColor);
    identity.Text = "10000000078"; Assert.True(EntryForms.ValidateParty(party));
    // The role chooser offers and joins single roles, and ticks the ones chosen before.
    string[] offered = null, ticked = null;
    // The callback answers the chooser. It records the offered and already-ticked items, ticks
    // each pick by its index and presses the chooser's only button.
    Action<string[]> choose = picks => Workspace.Closing(form => form.Text == "Taraf sıfatları", () => Workspace.Find<Button>(party, "MellavexAdditionalRoles").PerformClick(), chooser => {
     var list = chooser.Controls.OfType<CheckedListBox>().Single(); offered = list.Items.Cast<string>().ToArray(); ticked = list.CheckedItems.Cast<string>().ToArray();
     foreach (var pick in picks) list.SetItemChecked(list.Items.IndexOf(pick), true);
     chooser.Controls.OfType<Button>().Single().PerformClick();
    });
    // The second, empty call only reopens the chooser, so ticked shows what the first call saved.
    choose(new[] { "Şüpheli", "Mağdur" }); choose(new string[0]);
    // No offered item holds a comma, so each one is a single role; the chosen roles are joined
    // with ", ".
    Assert.Equal(new[] { "Şüpheli", "Mağdur" }, ticked); Assert.DoesNotContain(offered, item => item.Contains(","));
    Assert.Equal("Şüpheli, Mağdur", Workspace.Find<TextBox>(party, "textBox1").Text);
    var mother = Workspace.Find<TextBox>(party, "textBox8"); var birthplace = Workspace.Find<TextBox>(party, "textBox3");
    mother.Text = "Fatma"; birthplace.Text = "Ankara";
    // Ticking checkBox2 switches the party kind: it clears the mother field and unticks checkBox1.
    Workspace.Find<CheckBox>(party, "checkBox2").Checked = true;
    Assert.Equal("", mother.Text); Assert.False(Workspace.Find<CheckBox>(party, "checkBox1").Checked);
    mother.Text = "Ankara Barosu 123";
    // Switching back brings back Fatma and Ankara over the typed bar entry, so each kind keeps its
    // own values.
    Workspace.Find<CheckBox>(party, "checkBox1").Checked = true;
    Assert.Equal("Fatma", mother.Text); Assert.Equal("Ankara", birthplace.Text);
   }
  }

  [Fact]
  public void NotificationCaseFilterKeepsChecksWhenEditingAndLiftsBeforeSave() {
   // Case 2 gets party 3. Notification 7 lists parties 1 and 3 in ek3, and the
   // kullanici_sabit_tebligat_id setting points the editor at it.
   Workspace.Execute("INSERT INTO isler (is_id,is_dosya_no,is_ek2) VALUES (2,'2026/202','1')"); Workspace.Execute("INSERT INTO taraflar (taraf_id,taraf_dosya_id,taraf_ad_soyad) VALUES (3,2,'Can Kaya')");
   Workspace.Execute("INSERT INTO Tablo1 (id,ek2,ek3,ek8) VALUES (7,'1','1,3','01.12.2026')"); settings["kullanici_sabit_tebligat_id"] = "7";
   using (var editor = Workspace.Show(new TebligatDuzenle())) {
    var grid = Workspace.Find<DataGridView>(editor, "dataGridView2"); var cases = Workspace.Find<ComboBox>(editor, "MellavexNotificationCase");
    // The case filter sits above the grid, so the grid must start below the filter's bottom edge.
    Assert.True(grid.Top >= Workspace.Find<Control>(editor, "MellavexNotificationFilter").Bottom);
    // Shows each row as party id = formatted value of the check cell, in grid order.
    Func<string> checks = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["taraf_id"].Value + "=" + row.Cells[0].FormattedValue));
    // Choosing a case shows only that case's parties. Party 3 stays ticked after case 2 is left
    // and case 1 is chosen again.
    cases.SelectedValue = 1;
    Assert.Equal("1=True,2=False", checks());
    cases.SelectedValue = 2; Assert.Equal("3=True", checks());
    cases.SelectedValue = 1; Assert.Equal("1=True,2=False", checks());
    // BeforeSave lifts the filter, so every party row and its check is present when the editor
    // saves.
    NotificationWorkflow.BeforeSave(editor);
    Assert.Equal("1=True,2=False,3=True", checks());
   }
  }

  /// <summary>Answers a styled notice with its Evet or Tamam button.</summary>
  static void Agree(Form notice) { notice.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(button => button.DialogResult == DialogResult.Yes || button.DialogResult == DialogResult.OK).PerformClick(); }

  [Fact]
  public void DocumentDialogAppliesTheEditedWorkingCopyAndKeepsThePreviousVersion() {
   // The original gets its own folder. The working copy goes into a new edit-* folder under
   // RuntimeHost.Root/temp, found by comparing the folder lists from before and after.
   var original = TestFiles.Word(Path.Combine(TestFiles.NewFolder(), "Tutanak.docx"), "İlk metin"); var temp = Path.Combine(RuntimeHost.Root, "temp");
   using (var dialog = Workspace.Show(DocumentActions.Create(original))) {
    Func<string, Button> button = caption => CorporateUi.Descendants(dialog).OfType<Button>().Single(item => item.Text.StartsWith(caption));
    var before = Directory.GetDirectories(temp, "edit-*");
    // Opening the copy in an editor may fail here; the copy is made first all the same.
    Workspace.Closing(form => form.Text == Brand.ProductName, () => button("Düzenle").PerformClick());
    var copy = Path.Combine(Directory.GetDirectories(temp, "edit-*").Except(before).Single(), "Tutanak.docx");
    Assert.Contains("İlk metin", TemplateRuntime.ReadText(copy));
    // Overwrites the working copy as if it had been edited outside the program.
    TestFiles.Word(copy, "Düzenlenmiş metin");
    // Güncelle raises two product-titled notices, and Agree answers each with Yes or OK.
    Assert.Equal(2, Workspace.Closing(form => form.Text == Brand.ProductName, () => button("Güncelle").PerformClick(), Agree).Count);
   }
   Assert.Contains("Düzenlenmiş metin", TemplateRuntime.ReadText(original));
   // The replaced content survives beside the original as Tutanak.docx.<stamp>.previous.
   Assert.Contains("İlk metin", TemplateRuntime.ReadText(Directory.GetFiles(Path.GetDirectoryName(original), "Tutanak.docx.*.previous").Single()));
  }

  [Fact]
  public void TemplateFormatMakesThePersonalCopyAndResetRestoresTheDefaultWithABackup() {
   // narrowed holds the personal copy's document.xml as it is between the margin click and the
   // reset.
   var personal = Path.Combine(RuntimeHost.Root, "templateuser", "uzlasma_teklif_formu_1.docx"); string narrowed = null;
   Func<string, string> body = path => { using (var zip = ZipFile.OpenRead(path)) using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open())) return reader.ReadToEnd(); };
   // Product-titled questions are agreed at once, while the manager window gets its clicks queued.
   Workspace.Closing(form => form.Text.StartsWith("Şablon Ayarları") || form.Text == Brand.ProductName, () => TemplateManager.Show(null), form => {
    if (form.Text == Brand.ProductName) { Agree(form); return; }
    // Clicked after this tick, so the timer can answer the questions the clicks ask.
    form.BeginInvoke((Action)delegate {
     Func<string, Button> button = caption => CorporateUi.Descendants(form).OfType<Button>().Single(item => item.Text == caption);
     form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(item => item.Text == "Uzlaştırma Teklif Formu").Selected = true;
     // Narrow margins write the personal copy with a left margin of 720 twips, which is half an
     // inch.
     button("Dar kenar boşlukları").PerformClick(); narrowed = body(personal);
     // Applying the default replaces the personal copy byte for byte with the factory .sbl, after
     // keeping the narrowed copy as a before-reset-* backup.
     button("Güncel varsayılanı uygula").PerformClick(); form.Close();
    });
   });
   Assert.Contains("w:left=\"720\"", narrowed);
   Assert.Equal(File.ReadAllBytes(Path.Combine(RuntimeHost.Root, "FactoryTemplates", "uzlasma_teklif_formu.sbl")), File.ReadAllBytes(personal));
   Assert.Equal(narrowed, body(Directory.GetFiles(Path.GetDirectoryName(personal), "uzlasma_teklif_formu_1.docx.before-reset-*").Single()));
  }

  [Fact]
  public void TemplateMarginsLayoutAndFontKeepTheOrderWordRequires() {
   // A personal copy whose section has no page size or margins but has columns and a grid, and whose run is bold and coloured.
   var W = TestFiles.W; var personal = Path.Combine(RuntimeHost.Root, "templateuser", "uzlasma_teklif_formu_1.docx"); var orders = new List<string>();
   var run = new XElement(W + "r", new XElement(W + "rPr", new XElement(W + "b"), new XElement(W + "color", new XAttribute(W + "val", "C00000"))), new XElement(W + "t", "Teklif"));
   var section = new XElement(W + "sectPr", new XElement(W + "type", new XAttribute(W + "val", "nextPage")), new XElement(W + "cols", new XAttribute(W + "space", "708")), new XElement(W + "docGrid", new XAttribute(W + "linePitch", "360")));
   TestFiles.Word(personal, new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XElement(W + "body", new XElement(W + "p", run), section))));
   // read records, after each click, the order of the section's children and of the run's
   // properties.
   Action read = () => { using (var zip = ZipFile.OpenRead(personal)) { var document = XDocument.Load(zip.GetEntry("word/document.xml").Open()); orders.Add(string.Join(",", document.Descendants(W + "sectPr").Single().Elements().Select(item => item.Name.LocalName)) + "|" + string.Join(",", document.Descendants(W + "rPr").Single().Elements().Select(item => item.Name.LocalName))); } };
   Workspace.Closing(form => form.Text.StartsWith("Şablon Ayarları") || form.Text == Brand.ProductName || form.Text == "Font", () => TemplateManager.Show(null), form => {
    if (form.Text == Brand.ProductName) { Agree(form); return; }
    // Mono's font dialog, answered with the font it offers.
    if (form.Text == "Font") { form.Controls.OfType<Button>().Single(item => item.Text == "OK").PerformClick(); return; }
    form.BeginInvoke((Action)delegate {
     Func<string, Button> button = caption => CorporateUi.Descendants(form).OfType<Button>().Single(item => item.Text == caption);
     form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(item => item.Text == "Uzlaştırma Teklif Formu").Selected = true;
     foreach (var caption in new[] { "Dar kenar boşlukları", "A4 sayfa düzeni", "Yazı tipi / punto" }) { button(caption).PerformClick(); read(); }
     form.Close();
    });
   });
   // Margins add pgMar after type. A4 adds pgSz before pgMar. The font adds rFonts before and sz
   // after the existing b and color. cols and docGrid stay last throughout.
   Assert.Equal(new[] { "type,pgMar,cols,docGrid|b,color", "type,pgSz,pgMar,cols,docGrid|b,color", "type,pgSz,pgMar,cols,docGrid|rFonts,b,color,sz" }, orders);
  }
 }
}
