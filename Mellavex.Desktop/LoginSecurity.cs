/*
 * Gates application start-up behind a local password and lets the user change or recover it. A
 * password is checked against the DPAPI store file when that file exists, and otherwise against an
 * MD5 value in the profile's kullanici_ek2 column. Changing a password writes a marker into that
 * column and installs the new store file inside one database transaction, and restores the
 * previous file if anything fails. Recovery requests a code from the license service, and its
 * returned token lets PasswordForm set a new password without the current one.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Mellavex.Lisans.Test;

namespace Mellavex.Desktop
{
    public static class LoginSecurity
    {
        static string StorePath { get { return Path.Combine(RuntimeHost.Root, "settings", "signin.dpapi"); } }
        /// <summary>
        /// Built anew on every access; each construction also ensures the settings directory
        /// exists.
        /// </summary>
        static CredentialStore Store { get { return new CredentialStore(StorePath); } }
        static int ProfileId { get { return Convert.ToInt32(RuntimeHost.Settings["kullanici_id"]); } }
        static string Legacy()
        {
            using (var con = RuntimeHost.OpenDatabase()) using (var cmd = new OleDbCommand("SELECT kullanici_ek2 FROM kullanicilar WHERE kullanici_id=?", con))
            { cmd.Parameters.AddWithValue("@id", ProfileId); return Convert.ToString(cmd.ExecuteScalar()); }
        }
        /// <summary>
        /// A legacy value is a hex MD5 of the password followed by the profile id, compared
        /// case-insensitively and tried under UTF-8, the ANSI code page and UTF-16; for example,
        /// password abcd with id 7 hashes the text abcd7. Values beginning with SK1 are markers
        /// from ChangePassword and never match.
        /// </summary>
        static bool LegacyMatches(string password, string value)
        {
            if (value.StartsWith("SK1", StringComparison.Ordinal)) return false;
            foreach (var candidate in new[] { Encoding.UTF8, Encoding.Default, Encoding.Unicode })
            using (var md5 = MD5.Create())
                if (string.Equals(BitConverter.ToString(md5.ComputeHash(candidate.GetBytes(password + ProfileId))).Replace("-", ""), value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// A legacy value that matches the empty password counts as no password, so such profiles
        /// skip the login dialog.
        /// </summary>
        public static bool HasPassword() { if (Store.Exists) return true; var l = Legacy(); return l.Length > 0 && !LegacyMatches("", l); }
        /// <summary>
        /// Once the store file exists, the legacy column is ignored.
        /// </summary>
        static bool Verify(string password) { return Store.Exists ? Store.Verify(password) : LegacyMatches(password, Legacy()); }
        static Form Dialog(string title, int height)
        {
            return new Form { Text = title, ClientSize = new Size(530, height), Font = new Font("Segoe UI", 11f),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                BackColor = Color.FromArgb(244, 247, 250) };
        }
        static TextBox Box(Form form, string caption, int top, bool password)
        { form.Controls.Add(new Label { Text = caption, Left = 22, Top = top, Width = 485 }); var text = new TextBox { Left = 22, Top = top + 28, Width = 485, UseSystemPasswordChar = password }; form.Controls.Add(text); return text; }
        static Button Button(Form form, string caption, int left, int top, int width)
        { var b = new Button { Text = caption, Left = left, Top = top, Width = width, Height = 38, BackColor = Color.FromArgb(36, 111, 168), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; form.Controls.Add(b); return b; }

        /// <summary>
        /// Returns true without prompting when licensing is not enforced or no password is set;
        /// otherwise it returns true only if the dialog closes after a verified password.
        /// </summary>
        public static bool EnsureAuthenticated()
        {
            if (!LicensePolicy.Enforced || !HasPassword()) return true;
            using (var form = Dialog("Uzlaştırmacı Asistanı — Giriş", 250))
            using (var delay = new Timer { Interval = 30000 })
            {
                var password = Box(form, "Giriş şifreniz", 22, true);
                var info = new Label { Left = 22, Top = 98, Width = 485, Height = 46, ForeColor = Color.Firebrick }; form.Controls.Add(info);
                var login = Button(form, "Giriş Yap", 22, 171, 232);
                var recover = Button(form, "Şifremi Unuttum", 266, 171, 241);
                // Every fifth wrong attempt (5, 10, 15 and so on) disables the login button until
                // the 30-second timer ticks once and re-enables it.
                int failures = 0;
                delay.Tick += delegate { delay.Stop(); login.Enabled = true; info.Text = "Tekrar deneyebilirsiniz."; };
                login.Click += delegate {
                    if (Verify(password.Text)) { form.DialogResult = DialogResult.OK; form.Close(); return; }
                    password.Clear(); info.Text = "Şifre yanlış. Tekrar deneyiniz.";
                    if (++failures % 5 == 0) { login.Enabled = false; delay.Start(); info.Text = "30 saniye bekleyip tekrar deneyiniz."; }
                };
                // A successful recovery leaves this dialog open, so the user then signs in with
                // the new password.
                recover.Click += delegate { if (Recover(form)) { info.ForeColor = Color.DarkGreen; info.Text = "Şifreniz yenilendi. Yeni şifrenizle giriş yapınız."; } };
                form.AcceptButton = login;
                return form.ShowDialog() == DialogResult.OK;
            }
        }
        public static void ShowChange(Form owner) { using (var form = PasswordForm(false, null)) form.ShowDialog(owner); }
        static Form PasswordForm(bool recovering, Dictionary<string, object> grant)
        {
            var form = Dialog(recovering ? "Yeni Şifre Belirle" : "Giriş Şifresi", 370);
            // In recovery mode the current-password box is disabled and the grant replaces the
            // old-password check.
            var current = Box(form, "Mevcut şifre", 16, true); current.Enabled = !recovering;
            var next = Box(form, "Yeni şifre — en az 4 karakter", 88, true);
            var repeat = Box(form, "Yeni şifre tekrar", 160, true);
            var info = new Label { Left = 22, Top = 227, Width = 485, Height = 48, ForeColor = Color.Firebrick }; form.Controls.Add(info);
            var save = Button(form, "Şifreyi Kaydet", 22, 300, 485);
            // Any exception, including the mismatch check and Prepare's length check, is shown in
            // the label and keeps the form open.
            save.Click += delegate { try { if (next.Text != repeat.Text) throw new Exception("Yeni şifreler aynı değil."); ChangePassword(current.Text, next.Text, grant); form.DialogResult = DialogResult.OK; form.Close(); } catch (Exception ex) { info.Text = ex.Message; } };
            form.AcceptButton = save; return form;
        }
        /// <summary>
        /// Without a recovery grant, the old password must verify if one is set; with a grant, its
        /// expiresAt in milliseconds must still be later than Client.UtcMs.
        /// </summary>
        internal static void ChangePassword(string oldPassword, string newPassword, Dictionary<string, object> recovery)
        {
            if (recovery == null && HasPassword() && !Verify(oldPassword)) throw new InvalidOperationException("Mevcut şifre yanlış.");
            if (recovery != null && Convert.ToInt64(recovery["expiresAt"]) <= Client.UtcMs) throw new InvalidOperationException("Kurtarma izninin süresi doldu.");
            // Preparing first means a password that is too short or too long throws before the
            // database or the file is touched.
            var store = Store; var prepared = store.Prepare(newPassword);
            // A snapshot of the current store file, so a failed change can put it back byte for
            // byte.
            var oldFile = File.Exists(StorePath) ? File.ReadAllBytes(StorePath) : null;
            using (var con = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(RuntimeHost.Root, "settings", "db.mdb")))
            { con.Open(); using (var trx = con.BeginTransaction()) try {
                // The marker is SK1 plus the first 29 of a Guid's 32 hex digits, 32 characters in
                // all; LegacyMatches rejects it, so the old MD5 password stops working. Any result
                // other than one updated row aborts the change.
                using (var cmd = new OleDbCommand("UPDATE kullanicilar SET kullanici_ek2=? WHERE kullanici_id=?", con, trx)) { cmd.Parameters.AddWithValue("@marker", "SK1" + Guid.NewGuid().ToString("N").Substring(0, 29)); cmd.Parameters.AddWithValue("@id", ProfileId); if (cmd.ExecuteNonQuery() != 1) throw new Exception("Profil şifresi güncellenemedi."); }
                // The file is installed before Commit, so if either step fails the transaction is
                // rolled back and the file is restored, or deleted if none existed, before the
                // exception is rethrown.
                store.Install(prepared); trx.Commit(); } catch { try { trx.Rollback(); } catch { } if (oldFile != null) File.WriteAllBytes(StorePath, oldFile); else if (File.Exists(StorePath)) File.Delete(StorePath); throw; } }
            // The grant is reported as used only after the change has fully succeeded.
            if (recovery != null) LicensePolicy.Client.MarkRecoveryUsed(recovery);
        }
        static bool Recover(Form owner)
        {
            if (LicensePolicy.Client == null) { MessageBox.Show(owner, "Lisans hizmeti yapılandırılmamış."); return false; }
            using (var form = Dialog("Şifre Kurtarma", 410))
            {
                var name = Box(form, "Adınız ve soyadınız", 16, false);
                var consent = new CheckBox { Text = "Ad-soyad ve cihaz eşleştirme aktarımını onaylıyorum.", Left = 22, Top = 90, Width = 485, Height = 30 }; form.Controls.Add(consent);
                var code = Box(form, "Yöneticiye iletilecek kurtarma kodu", 132, false); code.ReadOnly = true;
                var info = new Label { Left = 22, Top = 213, Width = 485, Height = 85 }; form.Controls.Add(info);
                var create = Button(form, "Kurtarma Kodu Oluştur", 22, 315, 235);
                var check = Button(form, "Onayı Kontrol Et", 270, 315, 237);
                // The copy button overlaps the info label's area, so it is brought to the front to
                // stay clickable.
                var copy = Button(form, "Kodu Kopyala", 350, 206, 157); copy.BringToFront();
                copy.Click += delegate { if (code.Text.Length > 0) Clipboard.SetText(code.Text); };
                Dictionary<string, object> ready = null;
                // The name is sent only after consent is ticked, and the button is disabled during
                // the call to block duplicate requests.
                create.Click += async delegate {
                    if (!consent.Checked) { info.Text = "Bilgi aktarımını onaylayınız."; return; }
                    create.Enabled = false;
                    try { var data = await LicensePolicy.Client.Call("/v1/device/request", new Dictionary<string, object> { { "fullName", name.Text.Trim() }, { "purpose", "recovery" } });
                        code.Text = Convert.ToString(data["code"]); info.Text = "Kodu yöneticiye iletip onayı kontrol ediniz.";
                    } catch (Exception ex) { info.Text = ex.Message; } finally { create.Enabled = true; }
                };
                check.Click += async delegate {
                    check.Enabled = false;
                    // The token is fetched once per dialog and cached in ready, so later clicks
                    // reopen the password form with the same grant instead of asking the service
                    // again.
                    try { if (ready == null) { var data = await LicensePolicy.Client.Call("/v1/device/recovery", new Dictionary<string, object> { { "code", code.Text } });
                            // The token is serialized back to JSON for LoadRecoveryCode, whose
                            // result must carry expiresAt for ChangePassword.
                            ready = LicensePolicy.Client.LoadRecoveryCode(new JavaScriptSerializer().Serialize(data["token"])); }
                        // Closing the new-password form with OK also closes this dialog with OK,
                        // and that is what Recover returns.
                        using (var pending = PasswordForm(true, ready)) if (pending.ShowDialog(form) == DialogResult.OK) { form.DialogResult = DialogResult.OK; form.Close(); }
                    } catch (Exception ex) { info.Text = ex.Message; } finally { check.Enabled = true; }
                };
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
