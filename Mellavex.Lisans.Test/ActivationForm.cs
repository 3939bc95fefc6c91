/*
 * A Windows Forms screen for requesting, checking and applying a device license through a Client,
 * plus a self-check that drives its own buttons. Request sends the typed name and a purpose to the
 * server and shows the returned code. The copy, status and paste handlers then work with that code
 * and the license the Client holds. UiCheck clicks the real buttons in order, waits for each async
 * result by polling the UI, and saves screenshots and a result file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Mellavex.Lisans.Test
{
    public sealed class ActivationForm : Form
    {
        private readonly Client client;
        private readonly TextBox fullName = new TextBox();
        private readonly TextBox code = new TextBox();
        private readonly Label status = new Label();
        private readonly CheckBox consent = new CheckBox();
        /// <summary>
        /// When set, the copy button hands the code here instead of to the system clipboard, so
        /// UiCheck can verify copying without touching the clipboard.
        /// </summary>
        internal Action<string> CopySink;
        /// <summary>
        /// These are public so UiCheck can trigger their real Click handlers with PerformClick.
        /// </summary>
        public Button RequestButton;
        public Button CopyButton;
        public Button RefreshButton;

        public ActivationForm(Client c)
        {
            client = c;
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mellavex.ico");
            if (File.Exists(icon)) Icon = new Icon(icon);
            Text = "Mellavex — Lisans ve Demo Merkezi (Test)";
            Font = new Font("Segoe UI", 11F);
            BackColor = Color.FromArgb(244, 247, 250);
            ClientSize = new Size(660, 620);
            MinimumSize = new Size(570, 580);
            // The layout is docked to the top with AutoSize inside a scrolling panel, so content
            // taller than the window scrolls instead of being clipped.
            var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(scrollHost);
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 10, Padding = new Padding(25) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            scrollHost.Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            var banner = new Label { Text = "QUAROREX YAZILIM\nLisans ve Demo Merkezi", Dock = DockStyle.Fill, ForeColor = Color.White, BackColor = Color.FromArgb(20, 37, 63), Padding = new Padding(12), Font = new Font("Segoe UI", 13F, FontStyle.Bold) };
            layout.Controls.Add(banner);
            layout.Controls.Add(new Label { Text = "Adınız ve soyadınız", AutoSize = true, Margin = new Padding(0, 15, 0, 5) });
            fullName.Dock = DockStyle.Fill;
            layout.Controls.Add(fullName);
            consent.Text = "Lisans için ad-soyad ve cihaz eşleştirme aktarımını onaylıyorum.";
            consent.AutoSize = true;
            // A zero height with a bounded width makes the auto-sized checkbox wrap its text; the
            // Resize handler keeps the width in step, never below 200.
            consent.MaximumSize = new Size(ClientSize.Width - 64, 0);
            Resize += delegate { consent.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 64), 0); };
            layout.Controls.Add(consent);
            RequestButton = Button("Talep Kodu Oluştur", async delegate { await Request("activation"); });
            layout.Controls.Add(RequestButton);
            code.ReadOnly = true;
            code.Dock = DockStyle.Fill;
            code.Font = new Font("Consolas", 13F);
            layout.Controls.Add(code);
            CopyButton = Button("Kodu Kopyala", delegate
            {
                if (code.Text.Length > 0)
                {
                    if (CopySink != null) CopySink(code.Text); else Clipboard.SetText(code.Text);
                    status.Text = "Talep kodu kopyalandı.";
                }
            });
            layout.Controls.Add(CopyButton);
            RefreshButton = Button("Onayı Kontrol Et / Kalan Süre", async delegate
            {
                try
                {
                    var response = await client.Call("/v1/device/status", new Dictionary<string, object>());
                    if (Convert.ToString(response["status"]) == "pending") status.Text = "Henüz onaylı lisans bulunmuyor.";
                    else
                    {
                        // Name and expiry come from the license the Client stored, while remaining
                        // days and active or expired state come from this server response.
                        Dictionary<string, object> stored = client.LastLicense;
                        status.Text = Convert.ToString(stored["fullName"]) + "\n" + (stored["expiresAt"] == null ? "Süresiz lisans" : Convert.ToString(response["remainingDays"]) + " gün kaldı") + " · " + (Convert.ToString(response["status"]) == "active" ? "Etkin" : "Süresi doldu");
                    }
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });
            layout.Controls.Add(RefreshButton);
            layout.Controls.Add(Button("Onay Kodunu Yapıştır", delegate
            {
                try
                {
                    Dictionary<string, object> stored = client.ApplyLicenseCode(Clipboard.GetText());
                    long now = Client.UtcMs;
                    // Remaining days are computed locally and rounded up, so 36 hours left
                    // (129,600,000 ms over 86,400,000) shows 2 days; an expiry already past goes
                    // negative and is clamped to 0.
                    string remaining = stored["expiresAt"] == null ? "Süresiz" : Math.Max(0, (int)Math.Ceiling((Convert.ToInt64(stored["expiresAt"]) - now) / (double)(24L * 60L * 60L * 1000L))) + " gün kaldı";
                    status.Text = "Onay imzası doğrulandı. " + remaining;
                }
                catch { status.Text = "Geçerli onay kodunu kopyalayıp tekrar deneyiniz."; }
            }));
            layout.Controls.Add(Button("Şifremi Unuttum — Kurtarma Talebi", async delegate { await Request("recovery"); }));
            status.Dock = DockStyle.Fill;
            status.MinimumSize = new Size(0, 65);
            status.ForeColor = Color.FromArgb(38, 52, 69);
            status.Text = "Test ekranıdır. Mevcut programın kayıtlarını veya şifresini değiştirmez.";
            layout.Controls.Add(status);
        }

        /// <summary>
        /// Every button shares this look, and each takes its handler here.
        /// </summary>
        private Button Button(string text, EventHandler action)
        {
            var b = new Button { Text = text, Height = 38, Dock = DockStyle.Top, BackColor = Color.FromArgb(36, 111, 168), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            b.Click += action;
            return b;
        }

        /// <summary>
        /// The activation and recovery buttons both use this path and differ only in the purpose
        /// string sent.
        /// </summary>
        private async Task Request(string purpose)
        {
            if (!consent.Checked) { status.Text = "Bilgi aktarımı için onay kutusunu işaretleyiniz."; return; }
            // The name must be at least 3 characters after trimming.
            if (fullName.Text.Trim().Length < 3) { status.Text = "Ad ve soyad giriniz."; return; }
            // The finally block re-enables the request button after both success and failure.
            RequestButton.Enabled = false;
            try
            {
                var response = await client.Call("/v1/device/request", new Dictionary<string, object> {
                    { "fullName", fullName.Text.Trim() },
                    { "purpose", purpose }
                });
                code.Text = Convert.ToString(response["code"]);
                status.Text = "Talep kodunu kopyalayıp yöneticiye iletiniz. Kod 24 saat geçerlidir.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { RequestButton.Enabled = true; }
        }

        /// <summary>
        /// The checks run in order and any failure throws, so the result file is written only after
        /// every check passes; its flags are fixed values, not measured ones.
        /// </summary>
        public async Task UiCheck(string root)
        {
            fullName.Text = "Sentetik Test Kullanıcısı";
            consent.Checked = true;
            // PerformClick returns once the async handler reaches its first await, so the result
            // has to be polled for.
            RequestButton.PerformClick();
            // This waits at most 100 × 50 ms, about 5 seconds; if no code arrives, the length
            // check below fails on the empty text.
            for (int i = 0; i < 100 && code.Text.Length == 0; i++) await Task.Delay(50);
            if (code.Text.Length != 29) throw new Exception("Talep kodu gerçek düğmeden oluşmadı.");
            // The sink is set only for this one click and then cleared, so later manual copies go
            // to the clipboard again.
            bool copied = false; CopySink = value => copied = value == code.Text; CopyButton.PerformClick(); CopySink = null;
            if (!copied) throw new Exception("Kopyalama olayı doğru koda bağlı değil.");
            RefreshButton.PerformClick();
            // This passes only if the refresh shows the text for 365 remaining days, so the tested
            // license has to have that much time left.
            for (int i = 0; i < 100 && !status.Text.Contains("365 gün"); i++) await Task.Delay(50);
            if (!status.Text.Contains("365 gün")) throw new Exception("Kalan süre görünmedi.");
            foreach (var width in new[] { 660, 570 })
            {
                // The delay after forcing layout lets the resize settle before the whole form,
                // borders included, is drawn into the bitmap.
                ClientSize = new Size(width, 600); PerformLayout(); await Task.Delay(100);
                using (var bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size)); bitmap.Save(Path.Combine(root, "windows-ui-" + width + ".png")); }
            }
            File.WriteAllText(Path.Combine(root, "windows-ui-result.json"), new JavaScriptSerializer().Serialize(new { passed=true, realButtonRequest=true, copyHandlerVerified=true, systemClipboardChanged=false, remainingVisible=true, widths=new []{660,570} }));
        }
    }
}
