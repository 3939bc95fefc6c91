using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Mellavex.Desktop {
public static class ProfileEditor {
    public static void Show(Form owner) {
        using (var dialog = new Form { Text = "Yerel belge bilgileri", Size = new Size(620, 610), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), MinimizeBox = false, MaximizeBox = false }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(20), AutoScroll = true };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            string[,] fields = { { "Ad", "kullanici_ad" }, { "Soyad", "kullanici_soyad" }, { "Sicil", "kullanici_sicil" }, { "T.C. kimlik", "kullanici_tc" }, { "Telefon", "kullanici_cep" }, { "Şehir", "kullanici_sehir" }, { "Adres", "kullanici_adres" }, { "Banka", "kullanici_banka" }, { "IBAN", "kullanici_iban_no" } };
            var inputs = new Dictionary<string, TextBox>();
            for (int i = 0; i < fields.GetLength(0); i++) {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); layout.Controls.Add(new Label { Text = fields[i, 0], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i);
                // A missing setting shows as an empty box.
                var box = new TextBox { Text = Convert.ToString(RuntimeHost.Settings[fields[i, 1]]), Dock = DockStyle.Fill, Margin = new Padding(4, 9, 4, 4) }; inputs.Add(fields[i, 1], box); layout.Controls.Add(box, 1, i);
            }
            var save = new Button { Text = "Kaydet", AutoSize = true, BackColor = Brand.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            save.Click += (sender, arguments) => {
                try {
                    using (var connection = RuntimeHost.OpenDatabase()) using (var command = connection.CreateCommand()) {
                        // OleDb binds ? parameters by position, not name. The i-th field fills the
                        // i-th column, so Şehir, Banka and IBAN go to kullanici_ek1, kullanici_ek3
                        // and kullanici_ek4.
                        command.CommandText = "UPDATE kullanicilar SET kullanici_ad=?,kullanici_soyad=?,kullanici_sicil=?,kullanici_tc=?,kullanici_cep=?,kullanici_ek1=?,kullanici_adres=?,kullanici_ek3=?,kullanici_ek4=? WHERE kullanici_id=?";
                        for (int i = 0; i < fields.GetLength(0); i++) command.Parameters.AddWithValue("p" + i, inputs[fields[i, 1]].Text.Trim());
                        // The id is added last to match the WHERE placeholder.
                        command.Parameters.AddWithValue("id", Convert.ToInt32(RuntimeHost.Settings["kullanici_id"])); command.ExecuteNonQuery();
                    }
                    // The profile is reloaded from the database before saving Settings, so the
                    // stored values match what was written.
                    RuntimeHost.LoadLocalProfile(); RuntimeHost.Settings.Save(); dialog.DialogResult = DialogResult.OK;
                } catch (Exception error) { RuntimeHost.RecordError(error); UiNotice.Show(dialog, error.Message, "Kayıt başarısız", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            // The button goes in the row after the last field.
            layout.Controls.Add(save, 1, fields.GetLength(0)); dialog.Controls.Add(layout); CorporateUi.Apply(dialog); WindowPolicy.Attach(dialog); dialog.ShowDialog(owner);
        }
    }
}
}
