/*
 * Rebuilds two existing data-entry forms, one for a party and one for a case, into a scrollable
 * two-column table with a heading and a button bar. PrepareParty and PrepareCase find the form's
 * controls by name, pair them with captions through Add and Group, and pass them to Reflow, which
 * moves them into a table named MellavexEntryLayout. Party forms keep per-form state in Parties
 * from preparation until disposal. SelectPartyKind, ChangePartyKind, UpdateKindFields and
 * ValidateParty read that state and depend on PrepareParty having run, and kind switching also
 * needs the table that Reflow builds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Mellavex.Desktop {
public static class EntryForms {
    /// <summary>
    /// Holds one entry per prepared party form. The form's Disposed handler removes the entry, so a
    /// closed form's controls are not kept alive.
    /// </summary>
    private static readonly Dictionary<Form, PartyState> Parties = new Dictionary<Form, PartyState>();
    /// <summary>
    /// Kind is 1, 2 or 3, matching checkBox1 to checkBox3. KindFields keeps the textBox8 and
    /// textBox3 texts per kind, and Updating blocks re-entry while the kind checkboxes are being
    /// set.
    /// </summary>
    private sealed class PartyState { public ComboBox IdentityKind; public ErrorProvider Errors; public string OriginalIdentity; public int Kind; public bool Updating; public readonly Dictionary<int, string[]> KindFields = new Dictionary<int, string[]>(); }
    /// <summary>
    /// The check digit arithmetic is worked through below. For example, "10000000078" passes: the
    /// odd-position sum is 1 and the even sum is 0, so digit 10 is 7*1-0=7, and digit 11 is
    /// (1+7)%10=8.
    /// </summary>
    public static bool IsValidIdentity(string value) {
        if (value == null || value.Length != 11 || value[0] == '0' || value.Any(character => character < '0' || character > '9')) return false;
        var digits = value.Select(character => character - '0').ToArray();
        int odd = digits[0] + digits[2] + digits[4] + digits[6] + digits[8], even = digits[1] + digits[3] + digits[5] + digits[7];
        // The +10 then %10 step turns C#'s negative remainder into 0..9. For example, odd=1 and
        // even=9 give 7-9=-2, and -2%10 is -2, which becomes 8.
        return (((odd * 7 - even) % 10) + 10) % 10 == digits[9] && digits.Take(10).Sum() % 10 == digits[10];
    }

    public static void PrepareParty(Form form) {
        var identity = CorporateUi.Find(form, "textBox2") as TextBox; var role = CorporateUi.Find(form, "textBox1") as TextBox;
        // Without both text boxes the form is left as it is and is never registered, so later
        // party calls return early or pass.
        if (identity == null || role == null) return;
        var state = new PartyState { OriginalIdentity = identity.Text, Errors = new ErrorProvider { ContainerControl = form, BlinkStyle = ErrorBlinkStyle.NeverBlink } };
        state.IdentityKind = new ComboBox { Name = "MellavexIdentityKind", DropDownStyle = ComboBoxStyle.DropDownList };
        state.IdentityKind.Items.AddRange(new object[] { "T.C. kimlik numarası", "Yabancı / diğer kimlik", "Kimlik bilgisi yok" });
        // An empty or checksum-valid identity starts in T.C. mode (index 0). Any other existing
        // text starts in the free-text mode (index 1), so stored foreign numbers are not rejected.
        state.IdentityKind.SelectedIndex = string.IsNullOrWhiteSpace(identity.Text) || IsValidIdentity(identity.Text) ? 0 : 1;
        // Dictionary.Add throws if the same form is prepared twice.
        Parties.Add(form, state); form.Disposed += delegate { state.Errors.Dispose(); Parties.Remove(form); };
        // Filters typed keys only in T.C. mode. Control keys such as backspace still pass. The
        // length limit follows the starting mode, as on every mode change below.
        identity.MaxLength = state.IdentityKind.SelectedIndex == 0 ? 11 : 40; identity.KeyPress += delegate(object sender, KeyPressEventArgs args) { if (state.IdentityKind.SelectedIndex == 0 && !char.IsControl(args.KeyChar) && (args.KeyChar < '0' || args.KeyChar > '9')) args.Handled = true; };
        // Index 2 ("no identity") locks the box and fills a fixed placeholder. Leaving that mode
        // clears the placeholder only if it is still unchanged. Any shown error is reset because
        // the rules differ per mode.
        state.IdentityKind.SelectedIndexChanged += delegate {
            identity.MaxLength = state.IdentityKind.SelectedIndex == 0 ? 11 : 40; identity.ReadOnly = state.IdentityKind.SelectedIndex == 2;
            if (identity.ReadOnly) identity.Text = "BİLİNMİYOR"; else if (identity.Text == "BİLİNMİYOR") identity.Clear();
            state.Errors.SetError(identity, ""); InputBorders.SetError(identity, false);
        };
        var primary = new ComboBox { Name = "MellavexPartyRole", DropDownStyle = ComboBoxStyle.DropDownList };
        primary.Items.AddRange(new object[] { "Müşteki", "Şüpheli", "Sanık", "Mağdur", "Katılan", "Suça Sürüklenen Çocuk", "Diğer" });
        string original = role.Text;
        // A stored role that is not one of the fixed choices, including an earlier comma-joined
        // combination, is added so it can still be shown and selected. Matching ignores case in
        // the current culture.
        if (!string.IsNullOrWhiteSpace(original) && !primary.Items.Cast<string>().Any(item => string.Equals(item, original, StringComparison.CurrentCultureIgnoreCase))) primary.Items.Add(original);
        primary.SelectedItem = primary.Items.Cast<string>().FirstOrDefault(item => string.Equals(item, original, StringComparison.CurrentCultureIgnoreCase));
        // The hidden role text box remains the field the form stores, so every selection is copied
        // back into it.
        primary.SelectedIndexChanged += delegate { if (primary.SelectedItem != null) role.Text = primary.SelectedItem.ToString(); };
        var additional = new Button { Text = "Birden fazla sıfat seç…", AutoSize = true, Height = 32, Name = "MellavexAdditionalRoles" };
        additional.Click += delegate {
            using (var chooser = new Form { Text = "Taraf sıfatları", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(350, 340), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false }) {
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 11F) };
                // Joined entries, the ones containing a comma, are left out so only single roles
                // are offered. An item is pre-checked if it equals the whole role text or any
                // trimmed comma-separated part of it.
                foreach (var item in primary.Items.Cast<string>().Where(item => !item.Contains(","))) list.Items.Add(item, string.Equals(item, role.Text, StringComparison.CurrentCultureIgnoreCase) || role.Text.Split(',').Any(part => string.Equals(part.Trim(), item, StringComparison.CurrentCultureIgnoreCase)));
                var ok = new Button { Dock = DockStyle.Bottom, Text = "Seçimi uygula", Height = 40, DialogResult = DialogResult.OK, BackColor = Brand.Primary, ForeColor = Color.White };
                chooser.Controls.Add(list); chooser.Controls.Add(ok); chooser.AcceptButton = ok;
                // Checking "Müşteki" and "Mağdur" yields "Müşteki, Mağdur". It is added once as a
                // combo item, and selecting it copies it into the role box through the handler
                // above. Cancelling or checking nothing leaves the role unchanged.
                if (chooser.ShowDialog(form) == DialogResult.OK && list.CheckedItems.Count > 0) { string value = string.Join(", ", list.CheckedItems.Cast<object>().Select(item => item.ToString())); if (!primary.Items.Contains(value)) primary.Items.Add(value); primary.SelectedItem = value; }
            }
        };
        role.Visible = false; Control oldRoleList = CorporateUi.Find(form, "checkedListBox1"); if (oldRoleList != null) oldRoleList.Visible = false;
        var fields = new List<KeyValuePair<string, Control>>();
        // Add skips controls that are not found, so only existing controls get rows. Group moves
        // the three kind checkboxes into one row.
        Add(fields, "Taraf tipi", Group(form, new[] { "checkBox1", "checkBox3", "checkBox2" })); Add(fields, "Adı ve soyadı", CorporateUi.Find(form, "textBox6"));
        Add(fields, "Kimlik kayıt yöntemi", state.IdentityKind); Add(fields, "Kimlik numarası", identity); Add(fields, "Taraf sıfatı", primary); Add(fields, "Ek sıfatlar", additional);
        Add(fields, "Baba adı", CorporateUi.Find(form, "textBox4")); Add(fields, "Anne adı", CorporateUi.Find(form, "textBox8")); Add(fields, "Doğum yeri", CorporateUi.Find(form, "textBox3")); Add(fields, "Doğum tarihi", CorporateUi.Find(form, "dateTimePicker1"));
        Add(fields, "Telefon", CorporateUi.Find(form, "textBox9")); Add(fields, "Adres", CorporateUi.Find(form, "textBox5")); Add(fields, "İl", CorporateUi.Find(form, "comboBox1")); Add(fields, "İlçe", CorporateUi.Find(form, "comboBox2"));
        Add(fields, "Temsil türü", CorporateUi.Find(form, "comboBox3")); Add(fields, "Temsilci adı ve soyadı", CorporateUi.Find(form, "textBox11")); Add(fields, "Temsilci kimlik numarası", CorporateUi.Find(form, "textBox10")); Add(fields, "Temsilci adresi", CorporateUi.Find(form, "textBox7"));
        Reflow(form, "Taraf bilgileri", fields, CorporateUi.Find(form, "button1"));
        // checkBox2 takes priority over checkBox3, and with neither checked the kind is 1. A
        // missing checkbox makes the cast fail with an exception.
        state.Kind = ((CheckBox)CorporateUi.Find(form, "checkBox2")).Checked ? 2 : ((CheckBox)CorporateUi.Find(form, "checkBox3")).Checked ? 3 : 1;
        foreach (var name in new[] { "checkBox1", "checkBox2", "checkBox3" }) {
            var kind = (CheckBox)CorporateUi.Find(form, name);
            // Substring(8) drops the eight characters of "checkBox", so "checkBox3" gives 3.
            // Unchecking is ignored, and the Updating flag ignores changes made by ChangePartyKind
            // itself.
            kind.CheckedChanged += delegate { if (kind.Checked && !state.Updating) ChangePartyKind(form, int.Parse(kind.Name.Substring(8))); };
        }
        // This has to run after Reflow, because it looks up rows in the MellavexEntryLayout table.
        UpdateKindFields(form, state.Kind);
        // Leaving the identity box marks the error without a message box. The Cancel button built
        // in Reflow turns off validation, so this check does not run when the user cancels.
        identity.Validating += delegate { ValidateParty(form, false); };
    }

    public static void SelectPartyKind(Form form, string action) {
        PartyState state; if (!Parties.TryGetValue(form, out state)) return;
        // "button2" maps to kind 2, "button3" to kind 3, and any other action to kind 1.
        ChangePartyKind(form, action == "button2" ? 2 : action == "button3" ? 3 : 1);
    }

    private static void ChangePartyKind(Form form, int kind) {
        // Setting the checkboxes below raises CheckedChanged again, and the Updating flag turns
        // those nested calls into no-ops. The finally block resets the flag even if a control
        // lookup throws.
        var state = Parties[form]; if (state.Updating) return; state.Updating = true;
        try {
            if (state.Kind != kind) {
                // textBox8 and textBox3 get different captions for each kind. Their text is
                // therefore saved under the old kind and restored for the new one, or blanked the
                // first time, so a value typed for one kind does not appear under another.
                state.KindFields[state.Kind] = new[] { CorporateUi.Find(form, "textBox8").Text, CorporateUi.Find(form, "textBox3").Text };
                string[] values; if (!state.KindFields.TryGetValue(kind, out values)) values = new[] { "", "" };
                CorporateUi.Find(form, "textBox8").Text = values[0]; CorporateUi.Find(form, "textBox3").Text = values[1]; state.Kind = kind;
            }
            // Makes the three checkboxes act as one exclusive choice.
            foreach (int option in new[] { 1, 2, 3 }) ((CheckBox)CorporateUi.Find(form, "checkBox" + option)).Checked = option == kind;
            UpdateKindFields(form, kind);
        } finally { state.Updating = false; }
    }

    private static void UpdateKindFields(Form form, int kind) {
        var table = (TableLayoutPanel)CorporateUi.Find(form, "MellavexEntryLayout");
        Action<string,string,bool> row = delegate(string name, string caption, bool visible) {
            // Controls that are missing or were not moved into the table are skipped.
            Control control = CorporateUi.Find(form, name); if (control == null || control.Parent != table) return;
            int position = table.GetRow(control); Control label = table.GetControlFromPosition(0, position);
            if (label != null) { label.Text = caption; label.Visible = visible; } control.Visible = visible;
            // A hidden row becomes Absolute with height 0, which collapses it. Height has no
            // effect on AutoSize rows, so visible rows still size to their content.
            table.RowStyles[position].SizeType = visible ? SizeType.AutoSize : SizeType.Absolute; table.RowStyles[position].Height = 0;
        };
        // Kind 2 reuses the name, mother-name and birthplace rows with different captions and
        // hides father name and birth date. Kind 3 shows the four representation rows. Kind 1 uses
        // the default captions without representation rows.
        row("textBox6", kind == 2 ? "Vekilin adı ve soyadı" : "Adı ve soyadı", true);
        row("textBox8", kind == 2 ? "Baro ve sicil numarası" : "Anne adı", true);
        row("textBox3", kind == 2 ? "Vekili olunan kişi" : "Doğum yeri", true);
        row("textBox4", "Baba adı", kind != 2); row("dateTimePicker1", "Doğum tarihi", kind != 2); row("comboBox3", "Temsil türü", kind == 3);
        row("textBox11", "Temsil edilen kişinin adı ve soyadı", kind == 3); row("textBox10", "Temsil edilen kişinin kimlik numarası", kind == 3); row("textBox7", "Temsil edilen kişinin adresi", kind == 3);
    }

    public static bool ValidateParty(Form form) { return ValidateParty(form, true); }
    private static bool ValidateParty(Form form, bool showMessage) {
        // Unprepared forms always validate, so callers can use this for any form.
        PartyState state; if (!Parties.TryGetValue(form, out state)) return true;
        var identity = CorporateUi.Find(form, "textBox2") as TextBox; string value = identity.Text.Trim();
        // The free-text rule checks only length and a single quote. In "no identity" mode the
        // placeholder text is non-empty, so it passes.
        bool valid = state.IdentityKind.SelectedIndex == 0 ? IsValidIdentity(value) : value.Length > 0 && value.Length <= 40 && !value.Contains("'");
        string message = state.IdentityKind.SelectedIndex == 0 ? "Geçerli bir T.C. kimlik numarası giriniz. Numara 11 rakamdan oluşmalı ve kontrol basamakları doğru olmalıdır." : "Kimlik bilgisini veya uygun alternatif kayıt yöntemini belirtiniz.";
        state.Errors.SetError(identity, valid ? "" : message); InputBorders.SetError(identity, !valid); identity.BackColor = valid ? Color.White : Color.FromArgb(255, 235, 238);
        // Only the public overload shows a message box and moves focus back to the box. The
        // Validating handler marks the error silently.
        if (!valid && showMessage) { UiNotice.ShowLegacy(null, message, "Kimlik bilgisi", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); identity.Focus(); }
        return valid;
    }
    #region yeni dosya
    public static void PrepareCase(Form form) {
        var fields = new List<KeyValuePair<string, Control>>();
        // Group keeps the order of the names given, so the checkboxes appear in the order listed.
        Add(fields, "Dosyanın geldiği birim", Group(form, "checkBox2", "checkBox1"));
        Add(fields, "Uzlaştırma numarası", CorporateUi.Find(form, "textBox1"));
        Add(fields, "Mahkeme adı (mahkeme dosyalarında)", CorporateUi.Find(form, "textBox2"));
        Add(fields, "Soruşturma / mahkeme esas numarası", CorporateUi.Find(form, "textBox3"));
        Add(fields, "Suç", CorporateUi.Find(form, "textBox6"));
        Add(fields, "Suç tarihi", CorporateUi.Find(form, "dateTimePicker1"));
        Add(fields, "Taraf sayısı", CorporateUi.Find(form, "textBox4"));
        Add(fields, "Görevlendirme tarihi", CorporateUi.Find(form, "dateTimePicker2"));
        Add(fields, "Dosyanın verildiği adliye", CorporateUi.Find(form, "textBox5"));
        Add(fields, "Dosya ücreti — TL / kuruş (isteğe bağlı)", Group(form, "textBox7", "maskedTextBox1"));
        // This label is built here rather than found on the form, so it always gets a row.
        Add(fields, "Örnek (kayıt değildir)", new Label { Text = "Başmakçı Cumhuriyet Başsavcılığı\nBaşmakçı / Afyonkarahisar", AutoSize = true, ForeColor = CorporateUi.Information });
        foreach (var pair in fields) {
            var box = pair.Value as TextBox;
            if (box != null) {
                // Hint text starting with "Örnek:" is removed on load and again whenever it comes
                // back. Only text boxes added directly are checked; boxes inside a Group are not.
                if (box.Text.StartsWith("Örnek:", StringComparison.Ordinal)) box.Clear();
                box.TextChanged += delegate { if (box.Text.StartsWith("Örnek:", StringComparison.Ordinal)) box.Clear(); };
            }
        }
        Reflow(form, "Dosya bilgileri", fields, CorporateUi.Find(form, "button1"));
        var save = CorporateUi.Find(form, "button1");
        // A setting value of "-1" selects the new-record caption, and any other value selects the
        // update caption.
        if (save != null) save.Text = Convert.ToString(RuntimeHost.Settings["kullanici_dosya_duzenle_id"]) == "-1" ? "Kaydet ve Devam Et" : "Güncelle";
        var court = CorporateUi.Find(form, "checkBox1") as CheckBox; var courtName = CorporateUi.Find(form, "textBox2");
        // The court name box is editable only while checkBox1 is checked, both at start and on
        // every change.
        if (court != null && courtName != null) { court.CheckedChanged += delegate { courtName.Enabled = court.Checked; }; courtName.Enabled = court.Checked; }
    }

    private static FlowLayoutPanel Group(Form form, params string[] names) {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MinimumSize = new Size(200, 36), Margin = new Padding(0) };
        // Adding a control here takes it out of the form's own control collection. Names that are
        // not found are skipped, so the group may be empty.
        foreach (string name in names) { Control control = CorporateUi.Find(form, name); if (control != null) { control.AutoSize = true; control.Visible = true; row.Controls.Add(control); } }
        return row;
    }

    private static void Add(List<KeyValuePair<string, Control>> fields, string label, Control control) { if (control != null) fields.Add(new KeyValuePair<string, Control>(label, control)); }

    private static void Reflow(Form form, string title, List<KeyValuePair<string, Control>> fields, Control save) {
        // Hides every original control. Controls that Reflow moves into the table or button bar
        // are made visible again below; anything not listed stays hidden.
        foreach (Control control in form.Controls) control.Visible = false;
        form.FormBorderStyle = FormBorderStyle.Sizable; form.MaximizeBox = true; form.Region = null;
        // The height is capped to the screen. For example, a 768-pixel working area gives min(850,
        // 738) = 738.
        form.MinimumSize = new Size(680, 540); form.Size = new Size(820, Math.Min(850, Screen.FromControl(form).WorkingArea.Height - 30));
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = CorporateUi.Background, Padding = new Padding(20) };
        var table = new TableLayoutPanel { Name = "MellavexEntryLayout", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 2, RowCount = fields.Count, Padding = new Padding(0, 10, 12, 10) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
        int tab = 0;
        foreach (var pair in fields) {
            var label = new Label { Text = pair.Key, AutoSize = true, MaximumSize = new Size(240, 0), Anchor = AnchorStyles.Left, Font = new Font("Segoe UI", 10), ForeColor = CorporateUi.Ink, Margin = new Padding(0, 10, 12, 10) };
            // Tab order follows the order of the fields list.
            pair.Value.Visible = true; pair.Value.Dock = DockStyle.Fill; pair.Value.Anchor = AnchorStyles.Left | AnchorStyles.Right; pair.Value.Margin = new Padding(0, 7, 12, 7); pair.Value.TabIndex = tab; label.TabStop = false;
            pair.Value.Font = new Font("Segoe UI", 10); CorporateUi.Style(pair.Value);
            // Multiline text boxes are held between 64 and 100 pixels high.
            var box = pair.Value as TextBox; if (box != null && box.Multiline) box.Height = Math.Max(64, Math.Min(100, box.Height));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); table.Controls.Add(label, 0, tab); table.Controls.Add(pair.Value, 1, tab); tab += 1;
        }
        panel.Controls.Add(table);
        // Buttons flow right to left, so Cancel, added first, ends up at the far right with Save
        // to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(16, 10, 12, 6), FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
        var cancel = new Button { Text = "İptal", Width = 90, Height = 36, CausesValidation = false }; cancel.Click += delegate { form.Close(); }; CorporateUi.Style(cancel); buttons.Controls.Add(cancel);
        if (save != null) { save.Visible = true; save.Dock = DockStyle.None; save.Size = new Size(240, 36); buttons.Controls.Add(save); CorporateUi.Style(save); }
        var heading = new Label { Text = title, Dock = DockStyle.Top, Height = 54, BackColor = Brand.Navy, ForeColor = Color.White, Padding = new Padding(20, 0, 0, 0), Font = new Font("Segoe UI", 15, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        // Bringing the Fill panel to the front makes it dock last, so it takes only the space left
        // between the heading and the button bar.
        form.Controls.Add(panel); form.Controls.Add(buttons); form.Controls.Add(heading); panel.BringToFront();
    }
    #endregion
}
}
