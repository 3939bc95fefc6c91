/*
 * Adds a case filter with persistent party selection to an existing form's party grid, and builds
 * a dialog that generates notification documents for chosen parties of a case. Cases, Parties and
 * Record query the OLE DB database through RuntimeHost, limited to the current user id in
 * settings. AttachCaseFilter keeps a GridState per form in the static Grids map. Capture and
 * Restore move checkbox and unbound cell values between the grid and that state so they survive
 * RowFilter changes, and BeforeSave clears the filter before the host saves. Generate validates
 * the options, builds each document in a temporary work folder through reflected engine methods,
 * then publishes to the archive with rollback on failure.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Mellavex.Desktop
{
    public static class NotificationWorkflow
    {
        /// <summary>
        /// Holds one GridState for each form whose Shown handler has run. The entry is removed when
        /// the form is disposed, and BeforeSave looks its state up here.
        /// </summary>
        static readonly Dictionary<Form, GridState> Grids = new Dictionary<Form, GridState>();
        /// <summary>
        /// Selected holds checked taraf_id values. Unbound holds, per taraf_id, the values of grid
        /// columns with no DataPropertyName, excluding column 0. The DataTable does not store those
        /// cells, so they must be reapplied whenever the rows are rebuilt.
        /// </summary>
        sealed class GridState
        {
            public DataGridView Grid;
            public DataTable Table;
            public HashSet<int> Selected = new HashSet<int>();
            public Dictionary<int, Dictionary<string, object>> Unbound = new Dictionary<int, Dictionary<string, object>>();
        }

        /// <summary>
        /// List item for the dialog's CheckedListBox. Caption is shown through DisplayMember, and
        /// Id is the taraf_id passed on when saving.
        /// </summary>
        sealed class Person { public int Id; public string Caption { get; set; } }

        /// <summary>
        /// Parses each id as an integer and writes it back, so the result holds only canonical
        /// integers. For example {"007"," 5"} gives "7,5", since int.Parse allows surrounding
        /// whitespace. A non-numeric entry throws FormatException instead of being skipped.
        /// </summary>
        public static string JoinIds(string[] ids)
        {
            return string.Join(",", ids.Select(value => int.Parse(value).ToString()));
        }

        /// <summary>
        /// Returns the cases whose is_ek2 equals the user's kullanici_id setting, ordered by
        /// is_dosya_no. Both case pickers use this query, and GenerateCore uses it to check that
        /// the chosen case belongs to the user.
        /// </summary>
        public static DataTable Cases()
        {
            using (OleDbConnection connection = RuntimeHost.OpenDatabase())
            using (OleDbCommand command = new OleDbCommand("SELECT is_id,is_dosya_no FROM isler WHERE is_ek2=? ORDER BY is_dosya_no", connection))
            {
                // OLE DB binds each "?" by position, so the parameter name is only a label. The
                // setting is passed as a string.
                command.Parameters.AddWithValue("user", Convert.ToString(RuntimeHost.Settings["kullanici_id"]));
                DataTable data = new DataTable();
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(command)) adapter.Fill(data);
                return data;
            }
        }

        /// <summary>
        /// Lists the parties of one case, sorted by name and then by id, so parties with equal
        /// names still keep a stable order.
        /// </summary>
        public static DataTable Parties(int caseId)
        {
            using (OleDbConnection connection = RuntimeHost.OpenDatabase())
            using (OleDbCommand command = new OleDbCommand("SELECT taraf_id,taraf_ad_soyad,taraf_sifat FROM taraflar WHERE taraf_dosya_id=? ORDER BY taraf_ad_soyad,taraf_id", connection))
            {
                command.Parameters.AddWithValue("case", caseId);
                DataTable data = new DataTable();
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(command)) adapter.Fill(data);
                return data;
            }
        }

        /// <summary>
        /// Loads the Tablo1 row only when the id parses to a positive integer and the row's ek2
        /// matches the current user. A non-numeric or non-positive id, or another user's record,
        /// returns null.
        /// </summary>
        static DataRow Record(string id)
        {
            int value;
            if (!int.TryParse(id, out value) || value <= 0) return null;
            using (OleDbConnection connection = RuntimeHost.OpenDatabase())
            using (OleDbCommand command = new OleDbCommand("SELECT * FROM Tablo1 WHERE id=? AND ek2=?", connection))
            {
                command.Parameters.AddWithValue("id", value);
                command.Parameters.AddWithValue("user", Convert.ToString(RuntimeHost.Settings["kullanici_id"]));
                DataTable data = new DataTable();
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(command)) adapter.Fill(data);
                // If several rows match, only the first is used.
                return data.Rows.Count == 0 ? null : data.Rows[0];
            }
        }

        /// <summary>
        /// Defers the work to the form's Shown event so that dataGridView2 already exists and is
        /// bound. If the grid is missing or its source is not a DataTable, the form is left
        /// unchanged.
        /// </summary>
        public static void AttachCaseFilter(Form form)
        {
            form.Shown += (sender, e) =>
            {
                DataGridView grid = CorporateUi.Find(form, "dataGridView2") as DataGridView;
                if (grid == null || !(grid.DataSource is DataTable)) return;
                DataTable people = (DataTable)grid.DataSource;
                GridState state = new GridState { Grid = grid, Table = people };
                // The stored record lists the parties to pre-check: ek3 is a comma list of
                // taraf_id values, and entries that are not integers are skipped.
                DataRow notification = Record(Convert.ToString(RuntimeHost.Settings["kullanici_sabit_tebligat_id"]));
                if (notification != null)
                    foreach (string value in Convert.ToString(notification["ek3"]).Split(','))
                    {
                        int partyId; if (int.TryParse(value, out partyId)) state.Selected.Add(partyId);
                    }
                // Registered before any filtering so BeforeSave can find it. The Disposed handler
                // removes it so the static map does not keep closed forms alive.
                Grids.Add(form, state);
                form.Disposed += (_, __) => Grids.Remove(form);
                // Passing false captures unbound values only, so the selection just loaded from
                // the record is not overwritten by the grid's initial checkboxes. Restore then
                // pushes that selection into the grid.
                Capture(state, false);
                Restore(state);
                FlowLayoutPanel header = new FlowLayoutPanel
                {
                    Name = "MellavexNotificationFilter",
                    Dock = DockStyle.Top,
                    Height = 56,
                    Padding = new Padding(12),
                    WrapContents = false,
                };
                ComboBox cases = CasePicker();
                cases.Width = 330;
                header.Controls.Add(new Label { Text = "Önce dosya seçiniz", AutoSize = true, Margin = new Padding(0, 6, 12, 0) });
                header.Controls.Add(cases);
                // The grid is docked Fill and brought to the front. Docking handles the front
                // control last, so the grid fills the space left below the header.
                grid.Parent.Controls.Add(header);
                grid.Dock = DockStyle.Fill;
                grid.BringToFront();
                // The default case comes from kullanici_sabit_dosya. When a record exists, the
                // case of a pre-checked party replaces it further down.
                string caseId = Convert.ToString(RuntimeHost.Settings["kullanici_sabit_dosya"]);
                bool update = notification != null;
                // Reads the visible checkboxes into state before changing the filter, then
                // restores checks and unbound values on the rows now shown. Without a record,
                // Selected is cleared after the capture, so each case switch starts with nothing
                // checked. With a record, checks made in other cases are kept.
                Action apply = () =>
                {
                    Capture(state, true);
                    if (!update) state.Selected.Clear();
                    // SelectedValue is an int only while a case is chosen, and that number goes
                    // into the filter expression. Any other value gives "1 = 0", which matches no
                    // row.
                    people.DefaultView.RowFilter = cases.SelectedValue is int ? "taraf_dosya_id = " + cases.SelectedValue : "1 = 0";
                    Restore(state);
                };
                cases.SelectedIndexChanged += (_, __) => apply();
                // Starts with no case selected. A case is chosen below only if a usable id is
                // found.
                cases.SelectedIndex = -1;
                // Searches the whole table rather than the filtered view, so a pre-checked party
                // in any case decides which case is shown. The table must contain a taraf_dosya_id
                // column, which the filter also uses.
                DataRow selected = update ? people.Rows.Cast<DataRow>().FirstOrDefault(row => state.Selected.Contains((int)row["taraf_id"])) : null;
                if (selected != null) caseId = Convert.ToString(selected["taraf_dosya_id"]);
                int id;
                if (int.TryParse(caseId, out id)) cases.SelectedValue = id;
                // Called directly because setting SelectedValue may not change the index, and then
                // it does not raise the event.
                apply();
            };
        }

        /// <summary>
        /// Forms without attached state are ignored. After capturing the visible checks, the filter
        /// is cleared only if some party is selected, so every row is present for the host's save.
        /// Restore then writes the check of every selected party into the unfiltered grid. With
        /// nothing selected, the filter stays as it is.
        /// </summary>
        public static void BeforeSave(Form form)
        {
            GridState state;
            if (!Grids.TryGetValue(form, out state)) return;
            Capture(state, true);
            if (state.Selected.Count == 0) return;
            state.Table.DefaultView.RowFilter = "";
            Restore(state);
        }

        /// <summary>
        /// Commits any pending cell edit first, so a checkbox the user just clicked is counted.
        /// Column 0 counts as the selection when its formatted text is "True". Every other column
        /// without a DataPropertyName is saved per taraf_id, replacing that party's earlier entry.
        /// Rows hidden by the filter are not in Grid.Rows and keep their earlier state.
        /// </summary>
        static void Capture(GridState state, bool selection)
        {
            state.Grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            state.Grid.EndEdit();
            foreach (DataGridViewRow row in state.Grid.Rows)
            {
                if (row.IsNewRow) continue;
                // Each grid row needs a taraf_id cell that converts to an int. The new-row
                // placeholder is skipped because it has no such value.
                int id = Convert.ToInt32(row.Cells["taraf_id"].Value);
                if (selection)
                {
                    if (Convert.ToString(row.Cells[0].FormattedValue) == "True") state.Selected.Add(id);
                    else state.Selected.Remove(id);
                }
                Dictionary<string, object> unbound = new Dictionary<string, object>();
                foreach (DataGridViewColumn column in state.Grid.Columns)
                    if (column.Index != 0 && string.IsNullOrEmpty(column.DataPropertyName))
                        unbound[column.Name] = row.Cells[column.Index].Value;
                state.Unbound[id] = unbound;
            }
        }

        /// <summary>
        /// Sets column 0 to its TrueValue or FalseValue from Selected, then writes back saved
        /// unbound values by column name. Parties with no saved entry keep what the grid shows.
        /// Column 0 must be a DataGridViewCheckBoxCell, or the cast throws.
        /// </summary>
        static void Restore(GridState state)
        {
            foreach (DataGridViewRow row in state.Grid.Rows)
            {
                if (row.IsNewRow) continue;
                int id = Convert.ToInt32(row.Cells["taraf_id"].Value);
                DataGridViewCheckBoxCell check = (DataGridViewCheckBoxCell)row.Cells[0];
                check.Value = state.Selected.Contains(id) ? check.TrueValue : check.FalseValue;
                Dictionary<string, object> unbound;
                if (state.Unbound.TryGetValue(id, out unbound))
                    foreach (KeyValuePair<string, object> value in unbound) row.Cells[value.Key].Value = value.Value;
            }
        }

        /// <summary>
        /// Builds a list-only picker bound to a fresh Cases() query, showing is_dosya_no and giving
        /// is_id as SelectedValue. Each call queries the database again.
        /// </summary>
        static ComboBox CasePicker()
        {
            return new ComboBox
            {
                Name = "MellavexNotificationCase",
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                DisplayMember = "is_dosya_no",
                ValueMember = "is_id",
                DataSource = Cases(),
                Width = 310,
            };
        }

        /// <summary>
        /// Show and ShowCover differ only in coverOnly. The dialog is disposed after it closes.
        /// </summary>
        public static void Show(Form owner)
        {
            using (Form dialog = Create(owner, false)) dialog.ShowDialog(owner);
        }

        public static void ShowCover(Form owner)
        {
            using (Form dialog = Create(owner, true)) dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Builds a four-row layout: case picker, party list, options and the save button. In
        /// cover-only mode the merge, offer and invitation options start unchecked and are hidden,
        /// leaving only the cover document. The party list reloads whenever the case changes. An
        /// existing notification record pre-selects its case and checks its parties.
        /// </summary>
        public static Form Create(Form owner, bool coverOnly)
        {
            Form dialog = new Form
            {
                Text = coverOnly ? "Tebligat Üst Yazısı — Kaydet" : "Tebligat Belgelerini Kaydet",
                ClientSize = new Size(810, 650),
                MinimumSize = new Size(640, 500),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = CorporateUi.Background,
            };
            TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 225));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            ComboBox cases = CasePicker();
            // Gives the picker a binding context before it has a parent, so its DataSource is
            // bound at once and SelectedIndex and SelectedValue can be set below.
            cases.BindingContext = new BindingContext();
            cases.Dock = DockStyle.Fill;
            CheckedListBox people = new CheckedListBox { Name = "MellavexNotificationPeople", CheckOnClick = true, Dock = DockStyle.Fill, DisplayMember = "Caption" };
            FlowLayoutPanel settings = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            CheckBox merge = new CheckBox { Name = "MellavexMergeNotifications", Text = "İki ayrı birleşik PDF oluştur: Davet Mektupları ve Teklif Formları", AutoSize = true, Checked = !coverOnly };
            CheckBox offers = new CheckBox { Text = "Uzlaştırma teklif formu (2 sayfa)", AutoSize = true, Checked = !coverOnly };
            CheckBox invitations = new CheckBox { Text = "Davet mektubu", AutoSize = true, Checked = !coverOnly };
            CheckBox cover = new CheckBox { Text = "Tebligat üst yazısı (ayrı dosya)", AutoSize = true, Checked = true };
            ComboBox offerFormat = Formats();
            ComboBox invitationFormat = Formats();
            ComboBox coverFormat = Formats();
            // Index 2 in the Formats list is .udf, so the cover defaults to that format while the
            // other documents default to .pdf.
            coverFormat.SelectedIndex = 2;
            settings.Controls.Add(merge);
            settings.Controls.Add(FormatRow(offers, offerFormat));
            settings.Controls.Add(FormatRow(invitations, invitationFormat));
            settings.Controls.Add(FormatRow(cover, coverFormat));
            settings.Controls.Add(new Label { Text = "Zarf / posta listesi hazırlanmaz. Güncel varsayılanlar gerektiğinde kişisel şablona dokunmadan kullanılır. UDF düzenini editörde kontrol edebilirsiniz.", AutoSize = true, MaximumSize = new Size(700, 0) });
            Label destination = new Label { AutoSize = true, MaximumSize = new Size(680, 0), Text = "Arşiv konumu: " + ArchivePaths.Root };
            Button choose = new Button { Text = "Arşiv konumunu seç / değiştir", AutoSize = true };
            choose.Click += (s, e) => { if (ArchivePaths.Choose(dialog)) destination.Text = "Arşiv konumu: " + ArchivePaths.Root; };
            settings.Controls.Add(destination);
            settings.Controls.Add(choose);

            // In merge mode, offers and invitations go into combined PDFs, so their format pickers
            // are disabled. Their values are still passed in the options, but GenerateCore does
            // not use them when merging.
            Action formats = () =>
            {
                offerFormat.Enabled = !merge.Checked;
                invitationFormat.Enabled = !merge.Checked;
            };
            merge.CheckedChanged += (s, e) => formats();
            formats();
            // Hiding each checkbox's parent, the FormatRow panel, hides the checkbox together with
            // its format picker. The hidden boxes are unchecked because their Checked value came
            // from coverOnly.
            if (coverOnly)
            {
                merge.Visible = false;
                offers.Parent.Visible = false;
                invitations.Parent.Visible = false;
            }

            // Rebuilds the list from Parties for the selected case, with every item unchecked.
            // With no case selected the list stays empty.
            Action load = () =>
            {
                people.Items.Clear();
                if (!(cases.SelectedValue is int)) return;
                foreach (DataRow row in Parties((int)cases.SelectedValue).Rows)
                    people.Items.Add(new Person { Id = (int)row["taraf_id"], Caption = row["taraf_ad_soyad"] + " — " + row["taraf_sifat"] }, false);
            };
            cases.SelectedIndexChanged += (s, e) => load();
            // After clearing, the case from settings is selected. load runs again directly in case
            // the selection did not change and raised no event.
            cases.SelectedIndex = -1;
            int currentCase;
            if (int.TryParse(Convert.ToString(RuntimeHost.Settings["kullanici_sabit_dosya"]), out currentCase)) cases.SelectedValue = currentCase;
            load();
            string notification = Convert.ToString(RuntimeHost.Settings["kullanici_sabit_tebligat_id"]);
            // When a record exists, its ek3 ids set the checks. The engine's TarafDosyaIDGetir,
            // called through reflection with one of those ids, sets the case and replaces the
            // settings default. Changing the case reloads the list before the checks are applied.
            DataRow existing = Record(notification);
            if (existing != null)
            {
                HashSet<string> selected = new HashSet<string>(Convert.ToString(existing["ek3"]).Split(','));
                object general = General(owner);
                string firstId = selected.FirstOrDefault();
                if (firstId != null)
                {
                    int caseId;
                    if (int.TryParse(Convert.ToString(Call(general, "TarafDosyaIDGetir", firstId)), out caseId)) cases.SelectedValue = caseId;
                }
                // Ids are compared as text, so an ek3 entry matches only when it is written
                // exactly as the integer's ToString form. Ids not in the list are ignored.
                for (int i = 0; i < people.Items.Count; i++) people.SetItemChecked(i, selected.Contains(((Person)people.Items[i]).Id.ToString()));
            }

            Button save = new Button { Name = "MellavexSaveNotifications", Text = "Seçili belgeleri hazırla ve kaydet", Dock = DockStyle.Fill, Height = 42 };
            Label status = new Label { Name = "MellavexNotificationStatus", AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = CorporateUi.Success };
            settings.Controls.Add(status);
            // Requires a case, at least one checked party and a chosen archive location. While
            // generating, the button is disabled and a wait cursor is shown. A failure is recorded
            // and shown to the user, and finally restores the controls either way. No overwrite
            // callback is passed and KeepExisting is true, so existing files get numbered names
            // instead of being replaced.
            save.Click += (s, e) =>
            {
                if (!(cases.SelectedValue is int) || people.CheckedItems.Count == 0) { UiNotice.Show(dialog, "Dosyayı ve en az bir kişiyi seçiniz.", "Tebligat seçimi", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
                if (!ArchivePaths.EnsureChosen(dialog)) return;
                save.Enabled = false; dialog.UseWaitCursor = true; status.Text = "Belgeler hazırlanıyor…";
                try
                {
                    DateTime issued;
                    // The date is the record's ek8 field parsed with tr-TR culture. With no record
                    // or an unparsable value, today's date is used.
                    if (existing == null || !DateTime.TryParse(Convert.ToString(existing["ek8"]), System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), System.Globalization.DateTimeStyles.None, out issued)) issued = DateTime.Today;
                    // NotificationId "0" tells GenerateCore there is no stored notification.
                    NotificationOptions options = new NotificationOptions
                    {
                        CaseId = (int)cases.SelectedValue,
                        PartyIds = people.CheckedItems.Cast<Person>().Select(person => person.Id).ToArray(),
                        NotificationId = existing != null ? notification : "0",
                        Date = issued,
                        MergePdf = merge.Checked,
                        Offers = offers.Checked,
                        Invitations = invitations.Checked,
                        Cover = cover.Checked,
                        OfferFormat = (string)offerFormat.SelectedItem,
                        InvitationFormat = (string)invitationFormat.SelectedItem,
                        CoverFormat = (string)coverFormat.SelectedItem,
                        KeepExisting = true,
                    };
                    string[] generated = Generate(owner, options, null);
                    // Reports the count and the file names. The folder shown is that of the first
                    // output only.
                    status.Text = generated.Length + " belge kaydedildi: " + string.Join(", ", generated.Select(Path.GetFileName)) + "\n" + Path.GetDirectoryName(generated[0]);
                    settings.ScrollControlIntoView(status);
                }
                catch (Exception ex) { RuntimeHost.RecordError(ex); UiNotice.Show(dialog, "Belgeler tamamlanamadı; eksik çıktı başarılı sayılmadı.\n" + ex.GetBaseException().Message, "Tebligat çıktısı", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { save.Enabled = true; dialog.UseWaitCursor = false; }
            };
            shell.Controls.Add(cases, 0, 0);
            shell.Controls.Add(people, 0, 1);
            shell.Controls.Add(settings, 0, 2);
            shell.Controls.Add(save, 0, 3);
            dialog.Controls.Add(shell);
            // Styles every descendant control once the layout is complete, then attaches the
            // window policy.
            foreach (Control control in CorporateUi.Descendants(dialog)) CorporateUi.Style(control);
            WindowPolicy.Attach(dialog);
            return dialog;
        }

        /// <summary>
        /// The order matters: index 0 (.pdf) is the default, and Create picks index 2 for the
        /// cover. GenerateCore accepts only these three strings.
        /// </summary>
        static ComboBox Formats()
        {
            ComboBox combo = new ComboBox { Width = 92, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(new object[] { ".pdf", ".docx", ".udf" });
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Fixes the checkbox width at 390 so the format pickers line up in one column across rows.
        /// </summary>
        static Control FormatRow(CheckBox check, ComboBox format)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            check.Width = 390; check.AutoSize = false;
            row.Controls.Add(check); row.Controls.Add(format);
            return row;
        }

        /// <summary>
        /// Creates the engine type UzlastirmaPro.GenelFonksiyonlar from RuntimeHost.Engine by
        /// reflection, passing the owner form to its constructor. The document and lookup calls in
        /// this class go to such an instance.
        /// </summary>
        static object General(Form owner)
        {
            return Activator.CreateInstance(RuntimeHost.Engine.GetType("UzlastirmaPro.GenelFonksiyonlar"), owner);
        }

        /// <summary>
        /// Finds the one instance method, public or not, with the given name and argument count.
        /// Single throws if none matches or if several overloads share that count. Argument types
        /// are checked only by Invoke, and exceptions thrown by the method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Single(method => method.Name == name && method.GetParameters().Length == arguments.Length)
                .Invoke(target, arguments);
        }

        /// <summary>
        /// Checks write permission through LicensePolicy first. The work then runs inside the scope
        /// returned by TemplateRuntime.CurrentDefaults, which is disposed whether GenerateCore
        /// returns or throws. overwrite is asked about targets that already exist, and null means
        /// refuse.
        /// </summary>
        public static string[] Generate(Form owner, NotificationOptions options, Func<string[], bool> overwrite)
        {
            LicensePolicy.DemandWrite();
            using (TemplateRuntime.CurrentDefaults()) return GenerateCore(owner, options, overwrite);
        }

        /// <summary>
        /// Validates every input before touching the file system: the case must be one of the
        /// user's cases, every party must belong to it, at least one document type must be on and
        /// each format must be accepted. Documents are then built in a new folder under
        /// RuntimeHost.Root's temp folder and copied into the archive.
        /// </summary>
        static string[] GenerateCore(Form owner, NotificationOptions options, Func<string[], bool> overwrite)
        {
            DataTable cases = Cases();
            DataRow selected = cases.Rows.Cast<DataRow>().SingleOrDefault(row => (int)row["is_id"] == options.CaseId);
            if (selected == null) throw new InvalidDataException("Dosya seçimi geçersiz.");
            DataTable all = Parties(options.CaseId);
            // Duplicate ids are removed, so each party gets one set of documents. A null or empty
            // list fails the check below.
            int[] ids = (options.PartyIds ?? new int[0]).Distinct().ToArray();
            if (ids.Length == 0 || ids.Any(id => !all.Rows.Cast<DataRow>().Any(row => (int)row["taraf_id"] == id)))
                throw new InvalidDataException("Seçilen kişi bu dosyaya ait değil.");
            if (!options.Offers && !options.Invitations && !options.Cover) throw new InvalidDataException("En az bir belge türü seçiniz.");
            // All three formats are checked, even for document types that are off or merged.
            foreach (string format in new[] { options.OfferFormat, options.InvitationFormat, options.CoverFormat })
                if (format != ".pdf" && format != ".docx" && format != ".udf") throw new InvalidDataException("Çıktı biçimi geçersiz.");

            // Destination overrides the case's archive folder. Each party gets a subfolder made of
            // its safe name plus its id, such as "<safe name>-12" for id 12, so parties with the
            // same name do not share a folder.
            string destination = options.Destination ?? ArchivePaths.CaseDirectory(Convert.ToString(selected["is_dosya_no"]), "Tebligatlar");
            string work = Path.Combine(RuntimeHost.Root, "temp", "notification-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            object general = General(owner);
            // "0" means no stored notification. If the id is not found for this user, the cover
            // also receives "0".
            DataRow record = options.NotificationId == "0" ? null : Record(options.NotificationId);
            List<Output> outputs = new List<Output>();
            List<string> mergedOffers = new List<string>(), mergedInvitations = new List<string>();

            foreach (int id in ids)
            {
                DataRow row = all.Rows.Cast<DataRow>().Single(candidate => (int)candidate["taraf_id"] == id);
                string personFolder = Path.Combine(destination, ArchivePaths.SafeName(Convert.ToString(row["taraf_ad_soyad"])) + "-" + id);
                // Offer forms are always laid out as a two-page PDF by OfferLayout. In merge mode
                // that PDF is collected for the combined file; otherwise the docx is staged in the
                // chosen format.
                if (options.Offers)
                {
                    // The lambda receives the folder Prepare creates, so the engine writes into it
                    // and Prepare can find the single docx there.
                    string docx = Prepare(general, work, "offer-" + id, "UTFOlustur", directory => new object[] { options.CaseId.ToString(), id.ToString(), directory, "TeklifFormu.docx", "", "word", "", true, false, "" }, ".docx");
                    string pdf = Path.Combine(work, "Teklif-" + id + ".pdf");
                    OfferLayout.TwoPages(docx, pdf);
                    if (options.MergePdf) mergedOffers.Add(pdf);
                    else Stage(docx, options.OfferFormat, personFolder, "TeklifFormu", work, outputs);
                }
                if (options.Invitations)
                {
                    string docx = Prepare(general, work, "invitation-" + id, "DAVETMEKTUBUOlustur", directory => new object[] { options.CaseId.ToString(), id.ToString(), directory, "DavetMektubu.docx", "", "word", "", true }, ".docx");
                    if (options.MergePdf)
                    {
                        string pdf = Path.Combine(work, "Davet-" + id + ".pdf");
                        DocumentExportService.Export(docx, pdf); mergedInvitations.Add(pdf);
                    }
                    else Stage(docx, options.InvitationFormat, personFolder, "DavetMektubu", work, outputs);
                }
            }
            // Merged files go straight into the destination folder, not into party folders, with
            // pages in the order of ids.
            if (mergedOffers.Count > 0)
            {
                string pdf = Path.Combine(work, "TeklifFormlari.pdf");
                Merge(mergedOffers.ToArray(), pdf);
                outputs.Add(new Output { Source = pdf, Target = Path.Combine(destination, "TeklifFormlari.pdf") });
            }
            if (mergedInvitations.Count > 0)
            {
                string pdf = Path.Combine(work, "DavetMektuplari.pdf");
                Merge(mergedInvitations.ToArray(), pdf);
                outputs.Add(new Output { Source = pdf, Target = Path.Combine(destination, "DavetMektuplari.pdf") });
            }
            // One cover serves every party. It receives their ids as a string array and the date
            // formatted dd/MM/yyyy.
            if (options.Cover)
            {
                string docx = Prepare(general, work, "cover", "TEBLIGATUSTYAZIOlustur", directory => new object[] { ids.Select(id => id.ToString()).ToArray(), record == null ? "0" : options.NotificationId, directory, "TebligatUstYazisi.docx", "word", "", true, options.Date.ToString("dd/MM/yyyy") }, ".docx");
                Stage(docx, options.CoverFormat, destination, "TebligatUstYazisi", work, outputs);
            }

            // Each target that already exists gets the first free numbered name. For example, if
            // "TeklifFormlari.pdf" and "TeklifFormlari (2).pdf" exist, the loop stops at
            // "TeklifFormlari (3).pdf".
            if (options.KeepExisting)
                foreach (Output output in outputs)
                {
                    string original = output.Target;
                    for (int copy = 2; File.Exists(output.Target); copy++) output.Target = Path.Combine(Path.GetDirectoryName(original), Path.GetFileNameWithoutExtension(original) + " (" + copy + ")" + Path.GetExtension(original));
                }
            // Existing targets remain here only when KeepExisting is false. The callback must then
            // approve them, or the run is cancelled before anything is written.
            string[] conflicts = outputs.Where(output => File.Exists(output.Target)).Select(output => output.Target).ToArray();
            if (conflicts.Length > 0)
            {
                if (overwrite == null || !overwrite(conflicts)) throw new OperationCanceledException("Mevcut belgeler değiştirilmedi.");
            }
            List<Output> published = new List<Output>();
            // Aynı hedefin önceki sürümü varsa geri getirme kaynağı çalışma klasöründe saklanır.
            Dictionary<string, string> rollback = new Dictionary<string, string>();
            // On any failure, outputs already published are undone in reverse order: the saved
            // previous file is copied back, or the new file is deleted. The exception is then
            // rethrown.
            try
            {
                foreach (Output output in outputs)
                {
                    if (File.Exists(output.Target))
                    {
                        string backup = Path.Combine(work, "previous-" + rollback.Count);
                        File.Copy(output.Target, backup);
                        rollback.Add(output.Target, backup);
                    }
                    // PublishNew throws if the target appeared in the meantime, because File.Move
                    // does not overwrite. AtomicCopy is used when replacing was approved.
                    if (options.KeepExisting) PublishNew(output.Source, output.Target);
                    else DocumentActions.AtomicCopy(output.Source, output.Target);
                    published.Add(output);
                }
            }
            catch
            {
                foreach (Output output in published.AsEnumerable().Reverse())
                {
                    string previous;
                    if (rollback.TryGetValue(output.Target, out previous)) DocumentActions.AtomicCopy(previous, output.Target);
                    else if (File.Exists(output.Target)) File.Delete(output.Target);
                }
                throw;
            }
            // Returns the final target paths, including any numbered names chosen above.
            return outputs.Select(output => output.Target).ToArray();
        }

        /// <summary>
        /// Runs one engine method in a fresh subfolder of the work folder. The method must return
        /// true and leave exactly one non-empty file with the given extension; anything else throws
        /// IOException.
        /// </summary>
        static string Prepare(object general, string work, string name, string method, Func<string, object[]> arguments, string extension)
        {
            string directory = Path.Combine(work, name);
            Directory.CreateDirectory(directory);
            if (!(bool)Call(general, method, arguments(directory))) throw new IOException("Belge motoru " + method + " işlemini tamamlayamadı.");
            string[] files = Directory.GetFiles(directory, "*" + extension);
            if (files.Length != 1 || new FileInfo(files[0]).Length == 0) throw new IOException("Beklenen belge oluşmadı: " + method);
            return files[0];
        }

        /// <summary>
        /// Copies to a uniquely named .pending file beside the target, then moves it into place, so
        /// the target name appears only once the copy is complete. The finally block deletes the
        /// pending file whenever the move did not happen.
        /// </summary>
        static void PublishNew(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string pending = target + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                File.Copy(source, pending);
                File.Move(pending, target);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        /// <summary>
        /// Pairs a prepared file in the work folder with its archive path. Target may be renamed by
        /// the KeepExisting step.
        /// </summary>
        sealed class Output { public string Source, Target; }

        /// <summary>
        /// Exports the source into the requested format under a work-folder name made unique by the
        /// current output count, so a third staged item in .udf becomes "output-2.udf". It is
        /// queued for publishing as name plus format inside folder.
        /// </summary>
        static void Stage(string source, string format, string folder, string name, string work, List<Output> outputs)
        {
            string prepared = Path.Combine(work, "output-" + outputs.Count + format);
            DocumentExportService.Export(source, prepared);
            outputs.Add(new Output { Source = prepared, Target = Path.Combine(folder, name + format) });
        }

        /// <summary>
        /// Appends every page of each source, in order, into one new PDF. Sources are opened in
        /// Import mode, which PdfSharp requires for copying pages, and an empty source throws
        /// instead of being skipped.
        /// </summary>
        public static void Merge(string[] sources, string target)
        {
            using (PdfDocument output = new PdfDocument())
            {
                foreach (string source in sources)
                using (PdfDocument input = PdfReader.Open(source, PdfDocumentOpenMode.Import))
                {
                    if (input.PageCount == 0) throw new InvalidDataException("Birleştirme girdisi boş.");
                    foreach (PdfPage page in input.Pages) output.AddPage(page);
                }
                output.Info.Title = "Birleşik Tebligat Belgeleri"; output.Save(target);
            }
        }
    }
}
