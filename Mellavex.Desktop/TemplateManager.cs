/*
 * Lists the Word and Excel templates recorded in the Sablonlar table and manages two files for
 * each one: a default file and a per-user copy under templateuser, whose name includes the
 * kullanici_id setting. Editing and formatting always work on the user copy. EnsureEditable
 * creates that copy from the default when needed, takes a backup and registers it in Tablo5, and
 * this must happen before any change. Formatting commands rewrite only word/document.xml inside
 * the package, after a package backup. Marker checks compare the XX…XX markers in the default with
 * those in the current file, either on request or when a file watcher reports that a user copy was
 * saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Mellavex.Desktop {
  // Template lifecycle management. The default template is always kept beside the
  // writable copy; destructive operations create a backup first.
  public static class TemplateManager {
    /// <summary>
    /// Holds one Sablonlar row; both paths are recomputed on every access from Key, Extension,
    /// RuntimeHost.Root and the current kullanici_id setting.
    /// </summary>
    private sealed class TemplateInfo {
      public int Id;
      public string Title, Extension, Key;

      /// <summary>
      /// Example: Key "k" with docx gives FactoryTemplates/k.sbl if that file exists, otherwise
      /// template/k.sbl; any other extension uses .sblx. The template folder is also where Import
      /// writes new files.
      /// </summary>
      public string DefaultPath {
        get {
          // Prefer the factory copy; fall back to the template folder.
          var name = Key + (Extension == "docx" ? ".sbl" : ".sblx");
          var factory = Path.Combine(RuntimeHost.Root, "FactoryTemplates", name);
          return File.Exists(factory) ? factory : Path.Combine(RuntimeHost.Root, "template", name);
        }
      }
      /// <summary>
      /// Example: Key "k", user id 5 and xlsx give templateuser/k_5.xlsx.
      /// </summary>
      public string UserPath => Path.Combine(RuntimeHost.Root, "templateuser", Key + "_" +
        Convert.ToString(RuntimeHost.Settings["kullanici_id"]) + "." + Extension);
    }

    // Billing markers are user-editable, but the application's calculations still depend on them.
    // Validate the complete current and default document parts, including Word headers/footers,
    // instead of relying solely on word/document.xml.
    public static HashSet<string> ReadMarkers(string path) {
      // Ordinal comparison makes marker case significant, and duplicate markers across parts
      // collapse to one entry.
      var set = new HashSet<string>(StringComparer.Ordinal);
      using (var archive = ZipFile.OpenRead(path)) {
        foreach (var entry in archive.Entries) {
          // Only the body, the numbered headers and footers, and the Excel shared string table are
          // read; every other part is skipped.
          if (!Regex.IsMatch(entry.FullName, @"^word/(document|header\d+|footer\d+)\.xml$", RegexOptions.CultureInvariant)
              && entry.FullName != "xl/sharedStrings.xml") continue;
          // entry.Length is the uncompressed size, so each part is limited to 16 MiB before
          // parsing, and MaxCharactersInDocument limits it again while reading; a part containing
          // a DTD throws.
          if (entry.Length > 16 * 1024 * 1024) throw new InvalidDataException("Şablon parçası çok büyük.");
          using (var stream = entry.Open())
          using (var reader = XmlReader.Create(stream, new XmlReaderSettings {
              DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024 * 1024
            })) {
            var doc = XDocument.Load(reader);
            // Text nodes are joined in document order, so a marker split across runs, such as
            // "XXad" followed by "XX", still matches; text from neighbouring paragraphs is joined
            // the same way.
            var text = string.Concat(doc.DescendantNodes().OfType<XText>().Select(node => node.Value));
            // The lazy quantifier stops at the first closing XX: "XXaXXbXX" yields only "XXaXX",
            // because matching resumes at "bXX", which has no opening XX.
            foreach (Match match in Regex.Matches(text, @"XX[A-Za-z][A-Za-z0-9_]*?XX")) set.Add(match.Value);
          }
        }
      }
      return set;
    }

    /// <summary>
    /// Disposing the dialog after it closes also runs its Disposed handler, which stops the timer
    /// and the watcher.
    /// </summary>
    public static void Show(Form owner) {
      using (var dialog = CreateDialog(OpenFile)) dialog.ShowDialog(owner);
    }

    private static Form CreateDialog(Action<string> openFile) {
      var dialog = new Form { Text = "Şablon Ayarları — " + Brand.Publisher, Size = new Size(1040, 680),
        StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10f) };
      var list = new ListView { Name = "TemplateList", Dock = DockStyle.Fill, View = View.Details,
        FullRowSelect = true, MultiSelect = false, HideSelection = false };
      list.Columns.Add("Şablon", 540); list.Columns.Add("Tür", 80); list.Columns.Add("Kaynak", 170);
      // Resize and wrap the toolbar instead of allowing a wide caption to consume the table space.
      var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 88, Padding = new Padding(8), AutoScroll = true };
      var note = new Label { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(12),
        Text = "Düzenle: kişisel kopya açar; değişiklikler düzenleyicide kaydedilir. Önizle: PDF açar, şablonu değiştirmez. XX…XX alanlarını koruyun. Eski kişisel şablonlarda 7 günlük süreyi ve tazminat istisnasını kontrol edin; Varsayılana dön yalnızca onayınızla uygulanır." };

      // Rereads every row on each call and restores the selection by Key rather than by index, so
      // the same template stays selected when rows change.
      Action reload = () => {
        var selectedKey = list.SelectedItems.Count == 0 ? null : ((TemplateInfo)list.SelectedItems[0].Tag).Key;
        list.Items.Clear();
        using (var connection = RuntimeHost.OpenDatabase())
        using (var command = new OleDbCommand("SELECT sablon_id,sablon_tur,sablon_adi,sablon_url_adi FROM Sablonlar ORDER BY sablon_id", connection))
        using (var reader = command.ExecuteReader()) {
          while (reader.Read()) {
            // Title comes from sablon_tur and Extension from sablon_adi, the same columns into
            // which Import writes the title and the type.
            var info = new TemplateInfo { Id = Convert.ToInt32(reader[0]), Title = Convert.ToString(reader[1]),
              Extension = Convert.ToString(reader[2]).ToLowerInvariant(), Key = Convert.ToString(reader[3]) };
            // The Sablonlar table also contains petition/voucher helpers. Generic administration
            // must list only supported Word/Excel document templates.
            if (!Regex.IsMatch(info.Key, @"^[a-zA-Z0-9_\-]+$") ||
                (info.Extension != "docx" && info.Extension != "xlsx")) continue;
            var item = new ListViewItem(new[] { info.Title, info.Extension.ToUpperInvariant(),
              File.Exists(info.UserPath) ? "Kişisel şablon" : "Varsayılan" }) { Tag = info };
            list.Items.Add(item);
            if (info.Key == selectedKey) { item.Selected = true; item.Focused = true; }
          }
        }
      };
      // Throws instead of returning null; the button wrapper turns the exception into a warning.
      Func<TemplateInfo> selected = () => {
        if (list.SelectedItems.Count == 0) throw new InvalidOperationException("Önce bir şablon seçin.");
        return (TemplateInfo)list.SelectedItems[0].Tag;
      };
      // Every toolbar action runs inside this wrapper, so actions report problems by throwing; the
      // error is logged and shown, and the dialog stays open.
      Action<string, Action> button = (caption, action) => {
        var toolbarButton = new Button { Text = caption, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat };
        toolbarButton.Click += (sender, args) => {
          try { action(); } catch (Exception exception) {
            RuntimeHost.RecordError(exception); UiNotice.Show(dialog, exception.Message, "Şablon işlemi",
              MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }
        };
        toolbar.Controls.Add(toolbarButton);
      };

      Action editSelected = () => {
        // EnsureEditable creates the copy and its backup before the editor is launched; reload
        // then refreshes the Source column.
        var info = selected(); EnsureEditable(info); openFile(info.UserPath); reload();
      };
      button("Düzenle", editSelected);
      list.MouseDoubleClick += (sender, args) => {
        if (args.Button != MouseButtons.Left) return;
        // Double-clicking a row is an expected way to open a template. Do not require a separate
        // first click: activating the row itself establishes the same selection used by the Edit button.
        var item = list.GetItemAt(args.X, args.Y); if (item == null) return;
        // Clearing and reselecting makes the clicked row the one that selected() returns.
        foreach (ListViewItem selectedItem in list.SelectedItems) selectedItem.Selected = false;
        item.Selected = true; item.Focused = true;
        // This handler does not go through the button wrapper, so it needs its own catch.
        try { editSelected(); } catch (Exception exception) {
          RuntimeHost.RecordError(exception);
          UiNotice.Show(dialog, exception.Message, "Şablon açılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      };

      button("Yazı tipi / punto", () => {
        var info = selected(); EnsureEditable(info);
        // The check comes after EnsureEditable, so an Excel template already has its user copy and
        // backup when this throws.
        if (info.Extension != "docx") throw new NotSupportedException("Excel yazı tipi düzenlemesi için Düzenle düğmesini kullanın.");
        using (var fontDialog = new FontDialog { Font = new Font("Times New Roman", 12f) })
        if (fontDialog.ShowDialog(dialog) == DialogResult.OK) {
          var path = info.UserPath; XNamespace ns = Word;
          Action<XDocument> apply = document => {
            // Replace run-property fonts/sizes in every run of the main document part.
            foreach (var run in document.Descendants(ns + "r")) {
              var properties = run.Element(ns + "rPr");
              if (properties == null) { properties = new XElement(ns + "rPr"); run.AddFirst(properties); }
              // Removing the old entries leaves each run with exactly one rFonts and one sz; szCs
              // is removed and not added back.
              properties.Elements(ns + "rFonts").Remove(); properties.Elements(ns + "sz").Remove();
              properties.Elements(ns + "szCs").Remove();
              // sz is measured in half-points: a 12 pt choice gives val 24, and 10.5 pt gives 21.
              AddInOrder(properties, RunPropertyOrder, new XElement(ns + "rFonts",
                new XAttribute(ns + "ascii", fontDialog.Font.Name), new XAttribute(ns + "hAnsi", fontDialog.Font.Name)),
                new XElement(ns + "sz", new XAttribute(ns + "val", Math.Round(fontDialog.Font.SizeInPoints * 2f))));
            }
          };
          // apply runs synchronously inside MutateWord, while fontDialog is still within its using
          // block.
          MutateWord(path, apply);
        }
      });

      button("Dar kenar boşlukları", () => {
        var info = selected(); EnsureEditable(info);
        if (info.Extension != "docx") throw new NotSupportedException("Excel sayfa düzeni için Düzenle düğmesini kullanın.");
        if (UiNotice.Show(dialog, "Bu şablona 1,27 cm kenar boşlukları uygulanacak. Resmî formun özel sayfa düzeni varsa kullanmayınız. Önceki sürüm yedeklenir. Devam edilsin mi?",
            "Şablon sayfa düzeni", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // WordprocessingML measures margins in twentieths of a point, so 720 is half an inch, or
        // 1.27 cm. Only the four edges are set; header, footer and gutter attributes are kept.
        MutateWord(info.UserPath, document => {
          XNamespace ns = Word;
          // Templates may contain several sections. Orientation and page size remain unchanged.
          foreach (var section in document.Descendants(ns + "sectPr")) {
            // A missing pgMar is placed by SectionPropertyOrder, so it goes after headerReference,
            // footerReference, footnotePr, endnotePr, type and pgSz.
            var margin = section.Element(ns + "pgMar"); if (margin == null) { margin = new XElement(ns + "pgMar"); AddInOrder(section, SectionPropertyOrder, margin); }
            foreach (var edge in new[] { "left", "right", "top", "bottom" }) margin.SetAttributeValue(ns + edge, "720");
          }
        });
      });

      button("A4 sayfa düzeni", () => {
        var info = selected(); EnsureEditable(info);
        if (info.Extension != "docx") throw new NotSupportedException("Excel sayfa düzeni için Düzenle düğmesini kullanın.");
        if (UiNotice.Show(dialog, "A4 dikey ve 2,5 cm kenar boşlukları uygulansın mı? Önceki sürüm yedeklenir.", "Sayfa düzeni", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        MutateWord(info.UserPath, document => {
          XNamespace ns = Word;
          foreach (var section in document.Descendants(ns + "sectPr")) {
            // Removing both elements discards any landscape setting. In twentieths of a point,
            // 11906 by 16838 is A4 portrait, 1417 is about 2.5 cm and 708 is about 1.25 cm.
            section.Elements(ns + "pgSz").Remove(); section.Elements(ns + "pgMar").Remove();
            AddInOrder(section, SectionPropertyOrder, new XElement(ns + "pgSz", new XAttribute(ns + "w", "11906"), new XAttribute(ns + "h", "16838")),
              new XElement(ns + "pgMar", new XAttribute(ns + "top", "1417"), new XAttribute(ns + "bottom", "1417"),
              new XAttribute(ns + "left", "1417"), new XAttribute(ns + "right", "1417"),
              new XAttribute(ns + "header", "708"), new XAttribute(ns + "footer", "708"), new XAttribute(ns + "gutter", "0")));
          }
        });
      });

      button("Önizle", () => {
        // Preview a temporary copy of the saved document so the template itself is never modified.
        var info = selected(); var source = File.Exists(info.UserPath) ? info.UserPath : info.DefaultPath;
        // A GUID gives each preview its own folder, so repeated previews never collide; the folder
        // is not removed here.
        var previewFolder = Path.Combine(RuntimeHost.Root, "temp", "template-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(previewFolder);
        var preview = Path.Combine(previewFolder, info.Key + "." + info.Extension);
        File.Copy(source, preview);
        var pdf = Path.ChangeExtension(preview, ".pdf");
        if (info.Extension == "xlsx") {
          // The spreadsheet path reports success only through its return value, so false is turned
          // into an exception. The PDF is expected at pdf, next to the copy.
          if (!DocumentExportService.LegacySpreadsheet(null, Path.GetFileName(preview), previewFolder, "pdf"))
            throw new InvalidOperationException("Tablo önizlemesi oluşturulamadı. Microsoft Excel kurulumunu kontrol edin.");
        } else {
          DocumentExportService.ConvertPdf(preview, pdf);
        }
        // The copy is marked read-only after conversion. openFile throws FileNotFoundException if
        // no PDF was produced.
        File.SetAttributes(preview, File.GetAttributes(preview) | FileAttributes.ReadOnly);
        openFile(pdf);
      });

      // A null source makes Import ask for a file.
      button("İçe aktar / yeni", () => { Import(dialog, null); reload(); });
      button("Kopyala", () => {
        // Imports the user copy if one exists, otherwise the default, as a new template with its
        // own key.
        var info = selected(); Import(dialog, File.Exists(info.UserPath) ? info.UserPath : info.DefaultPath); reload();
      });
      button("Dışa aktar", () => {
        var info = selected();
        using (var save = new SaveFileDialog { Filter = "Office şablonu|*." + info.Extension,
          FileName = info.Title + "." + info.Extension })
        if (save.ShowDialog(dialog) == DialogResult.OK)
          File.Copy(File.Exists(info.UserPath) ? info.UserPath : info.DefaultPath, save.FileName, true);
      });
      button("Güncel varsayılanı uygula", () => {
        var info = selected();
        // Checks that the default exists before asking, so a missing default is reported without a
        // prompt.
        if (!File.Exists(info.DefaultPath)) throw new FileNotFoundException("Varsayılan şablon bulunamadı.");
        if (UiNotice.Show(dialog, "Kişisel şablon yedeklenip varsayılan geri yüklensin mi?", "Varsayılan şablon",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // A UTC timestamp with seven fractional-second digits gives each reset its own backup
        // name; with overwrite set to false, a name collision throws instead of replacing an
        // earlier backup.
        if (File.Exists(info.UserPath)) File.Copy(info.UserPath, info.UserPath + ".before-reset-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff"), false);
        File.Copy(info.DefaultPath, info.UserPath, true);
        // Re-register the restored copy as the user's personal template.
        RegisterUserTemplate(info);
        reload();
      });
      button("Alanları denetle", () => ValidateSelected(dialog, selected()));
      // A user may edit/save from an office application while this manager is open. Watch the
      // private template folder so the application automatically re-checks billing markers after
      // such external changes instead of waiting for another manual button press.
      var watcher = new FileSystemWatcher(Path.Combine(RuntimeHost.Root, "templateuser")) {
        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        EnableRaisingEvents = true
      };
      // This is a Windows Forms timer, so Tick runs on the UI thread, where warnings can be shown.
      // Watcher events arrive on other threads, which is why changedPaths is locked.
      var validationTimer = new Timer { Interval = 1800 };
      // Case-insensitive matching collapses repeated events for one file within an interval into a
      // single check.
      var changedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      FileSystemEventHandler watcherChanged = (sender, args) => { lock (changedPaths) changedPaths.Add(args.FullPath); };
      // An editor that saves through a temporary file renamed onto the template raises Renamed.
      watcher.Changed += watcherChanged; watcher.Created += watcherChanged; watcher.Renamed += (sender, args) => watcherChanged(sender, args);
      validationTimer.Tick += (sender, args) => {
        // The snapshot is taken and the set cleared under the lock; events that arrive during
        // validation wait for the next tick.
        string[] changed; lock (changedPaths) { changed = changedPaths.ToArray(); changedPaths.Clear(); }
        // Only paths equal to a listed template's UserPath are checked. Any other path in the
        // snapshot, such as a backup file, is dropped.
        foreach (var info in list.Items.Cast<ListViewItem>().Select(item => (TemplateInfo)item.Tag)) {
          if (!changed.Contains(info.UserPath, StringComparer.OrdinalIgnoreCase)) continue;
          // An IOException puts the path back so the next tick retries it; any other error is only
          // logged and shows no dialog.
          try { ValidateSelected(dialog, info); }
          catch (IOException) { lock (changedPaths) changedPaths.Add(info.UserPath); }
          catch (Exception exception) { RuntimeHost.RecordError(exception); }
        }
      };
      // The first reload runs after the controls are added; the timer has already started, but its
      // Tick only runs on the UI thread.
      validationTimer.Start(); dialog.Controls.Add(list); dialog.Controls.Add(toolbar); dialog.Controls.Add(note); reload();
      CorporateUi.Apply(dialog); WindowPolicy.Attach(dialog);
      // The dialog owns the timer and the watcher and releases them when it is disposed.
      dialog.Disposed += (sender, args) => { validationTimer.Dispose(); watcher.Dispose(); };
      return dialog;
    }

    /// <summary>
    /// Shell execution with the open verb hands the file to its associated application and does not
    /// wait for it.
    /// </summary>
    private static void OpenFile(string path) {
      if (!File.Exists(path)) throw new FileNotFoundException("Seçilen şablon dosyası bulunamadı.", path);
      try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "open" }); }
      catch (Win32Exception exception) when (exception.NativeErrorCode == 1155 || exception.NativeErrorCode == 31) {
        throw new InvalidOperationException("Bu dosya türü için varsayılan düzenleyici bulunamadı. DOCX için bir belge, XLSX için bir tablo düzenleyicisi kurup Windows varsayılan uygulamalarını ayarlayın.", exception);
      }
    }

    private static void ValidateSelected(Form owner, TemplateInfo info) {
      // Without a user copy, the default is compared with itself and nothing is reported.
      var current = File.Exists(info.UserPath) ? info.UserPath : info.DefaultPath;
      // Only markers present in the default but absent from the current file are reported; extra
      // markers are ignored. Example: default {XXaXX, XXbXX} and current {XXaXX, XXcXX} report
      // XXbXX.
      var missing = ReadMarkers(info.DefaultPath).Except(ReadMarkers(current)).ToArray();
      if (missing.Length > 0) UiNotice.Show(owner, "Otomatik doldurma alanları eksik:\n" + string.Join(", ", missing) +
        "\n\nDüzenleyicide geri alın veya varsayılan şablonu geri yükleyin.",
        "Şablon alanı uyarısı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private static void EnsureEditable(TemplateInfo info) {
      // Creates the templateuser folder if it does not exist.
      Directory.CreateDirectory(Path.GetDirectoryName(info.UserPath));
      // The copy is made only when no user copy exists, so earlier edits are kept.
      if (!File.Exists(info.UserPath)) File.Copy(info.DefaultPath, info.UserPath);
      // Refresh the before-edit backup for every editing session.
      File.Copy(info.UserPath, info.UserPath + ".before-edit", true);
      RegisterUserTemplate(info);
    }

    // Personal templates are registered by key, not by physical ID.
    private static void RegisterUserTemplate(TemplateInfo info) {
      // Deleting and then inserting on one connection keeps a single row for each key and user id
      // pair, however often this runs.
      using (var connection = RuntimeHost.OpenDatabase()) {
        foreach (string sql in new[] { "DELETE FROM Tablo5 WHERE ek1=? AND ek2=?",
          "INSERT INTO Tablo5 (ek1,ek2,ek3) VALUES (?,?,'ÖZELLEŞTİRİLMİŞ')" }) {
          using (var command = new OleDbCommand(sql, connection)) {
            // OleDb binds ? placeholders by position and ignores names, so both statements receive
            // the key first and the user id second.
            command.Parameters.AddWithValue("key", info.Key);
            command.Parameters.AddWithValue("profile", Convert.ToString(RuntimeHost.Settings["kullanici_id"]));
            command.ExecuteNonQuery();
          }
        }
      }
    }

    private static void Import(Form owner, string source) {
      // A null source opens a file dialog; cancelling returns without any change.
      if (source == null) {
        using (var open = new OpenFileDialog { Filter = "Desteklenen şablonlar|*.docx;*.xlsx;*.sbl;*.sblx" }) {
          if (open.ShowDialog(owner) != DialogResult.OK) return;
          source = open.FileName;
        }
      }
      // Rejects a package if any entry name ends with vbaProject.bin, in any folder. A file that
      // is not a zip makes ZipFile throw, and the wrapper shows that error.
      using (var archive = ZipFile.OpenRead(source)) {
        if (archive.Entries.Any(part => part.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)))
          throw new InvalidDataException("Makrolu şablon içe aktarılamaz.");
      }
      string extension;
      using (var archive = ZipFile.OpenRead(source))
        extension = archive.GetEntry("word/document.xml") != null ? "docx" : (archive.GetEntry("xl/workbook.xml") != null ? "xlsx" : null);
      if (extension == null) throw new InvalidDataException("Geçerli Word/Excel paketi bulunamadı.");
      // custom_ followed by 32 hex digits passes reload's key filter.
      var key = "custom_" + Guid.NewGuid().ToString("N");
      // The file is written to the template folder, which DefaultPath falls back to, so the import
      // becomes that template's default; no user copy is created.
      var target = Path.Combine(RuntimeHost.Root, "template", key + (extension == "docx" ? ".sbl" : ".sblx"));
      File.Copy(source, target);
      using (var connection = RuntimeHost.OpenDatabase())
      using (var command = new OleDbCommand("INSERT INTO Sablonlar (sablon_tur,sablon_adi,sablon_aciklama,sablon_varsayilan,sablon_sahibi,sablon_url_adi) VALUES (?,?,?,'VARSAYILAN','0',?)", connection)) {
        command.Parameters.AddWithValue("title", Path.GetFileNameWithoutExtension(source) + " — kopya");
        command.Parameters.AddWithValue("type", extension); command.Parameters.AddWithValue("description", "Kullanıcı tarafından içe aktarıldı.");
        command.Parameters.AddWithValue("key", key); command.ExecuteNonQuery();
      }
    }

    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// The order WordprocessingML requires of the children of run properties (rPr) and section
    /// properties (sectPr).
    /// </summary>
    private static readonly string[] RunPropertyOrder = { "rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike", "outline", "shadow", "emboss", "imprint", "noProof", "snapToGrid", "vanish", "webHidden", "color", "spacing", "w", "kern", "position", "sz", "szCs", "highlight", "u", "effect", "bdr", "shd", "fitText", "vertAlign", "rtl", "cs", "em", "lang", "eastAsianLayout", "specVanish", "oMath", "rPrChange" },
      SectionPropertyOrder = { "headerReference", "footerReference", "footnotePr", "endnotePr", "type", "pgSz", "pgMar", "paperSrc", "pgBorders", "lnNumType", "pgNumType", "cols", "formProt", "vAlign", "noEndnote", "titlePg", "textDirection", "bidi", "rtlGutter", "docGrid", "printerSettings", "sectPrChange" };
    /// <summary>
    /// Inserts each child before the first sibling that the order puts after it, else at the end.
    /// </summary>
    private static void AddInOrder(XElement parent, string[] order, params XElement[] children) {
      foreach (var child in children) {
        // Example: inserting sz (index 23) into rPr holding rStyle, b, color and u finds u (26) as
        // the first later sibling, so sz goes before u. Siblings missing from order get -1 and are
        // never chosen; a child missing from order goes before the first listed sibling.
        var next = parent.Elements().FirstOrDefault(sibling => Array.IndexOf(order, sibling.Name.LocalName) > Array.IndexOf(order, child.Name.LocalName));
        if (next == null) parent.Add(child); else next.AddBeforeSelf(child);
      }
    }
    /// <summary>
    /// Takes a package backup, parses word/document.xml, lets action change it, then writes the
    /// part back.
    /// </summary>
    private static void MutateWord(string path, Action<XDocument> action) {
      // A formatting command is more destructive than filling a field; preserve the
      // pre-change package before touching word/document.xml.
      File.Copy(path, path + ".before-format", true);
      // In Update mode the package is rewritten when the archive is disposed, so changes are saved
      // when this block ends.
      using (var archive = ZipFile.Open(path, ZipArchiveMode.Update)) {
        var entry = archive.GetEntry("word/document.xml"); XDocument document;
        using (var stream = entry.Open())
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
          document = XDocument.Load(reader);
        // action runs before the delete, so an exception from it leaves the original entry in
        // place.
        action(document); entry.Delete();
        // The part is recreated from the changed document; every other part of the package keeps
        // its previous content.
        using (var stream = archive.CreateEntry("word/document.xml", CompressionLevel.Optimal).Open()) document.Save(stream);
      }
    }
  }
}
