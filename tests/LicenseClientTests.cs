/*
 * Drives the licence client and its activation form against a local server process started from
 * the build folder. It also covers two command-line modes of the test executable and the checks on
 * release announcements. LicenseServerFixture is created once for the class through IClassFixture.
 * It waits until the server answers and collects the refused request lines the server prints, so
 * tests can check which calls reached it. The form tests install a Windows Forms synchronization
 * context and pump messages themselves, so awaited work resumes on the form. ReleaseRulesTests
 * needs no server, because it signs tokens with its own RSA key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Mellavex.Lisans.Test;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>Runs the licence server stand-in from build/ for the tests and records the requests it saw.</summary>
 public sealed class LicenseServerFixture : IDisposable {
  /// <summary>
  /// A fixed loopback port. If another process holds it, the fixture's start-up throws once its
  /// timeout runs out.
  /// </summary>
  public const string Endpoint = "http://127.0.0.1:4387";
  /// <summary>
  /// Two levels above the test binaries, where the executables these tests run are expected.
  /// </summary>
  public static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "build"));
  readonly Process server;
  readonly List<string> seen = new List<string>();
  public readonly string Refusal;
  public LicenseServerFixture() {
   // Started through mono with both streams redirected, so output lines arrive through events.
   server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Build, "LicenseServerStandIn.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
   bool listening = false;
   // Any line not ending in " -> 403" means the server is listening. Lines that do end that way
   // are stored without those seven characters. A lock guards the list, because the handler runs
   // on another thread.
   server.OutputDataReceived += (s, e) => { if (e.Data == null) return; if (!e.Data.EndsWith("-> 403")) listening = true; else lock (seen) seen.Add(e.Data.Substring(0, e.Data.Length - 7)); };
   // Error output is read as well, so the child cannot stall on a full pipe.
   server.BeginOutputReadLine(); server.BeginErrorReadLine();
   // The server's own refusal, read once this process listens (not some other server on the port).
   using (var http = new HttpClient())
    for (var clock = Stopwatch.StartNew(); Refusal == null; Thread.Sleep(100)) {
     // Stops waiting when the process exits or after 15 seconds.
     if (server.HasExited || clock.ElapsedMilliseconds > 15000) throw new InvalidOperationException("The licence server stand-in did not start; is 127.0.0.1:4387 taken?");
     // No request is made until this process has printed something, so the answer comes from it.
     if (!listening) continue;
     // The root path answers with JSON whose error text is the refusal the form tests later
     // expect. Failures while the server is not yet ready are ignored and retried every 100 ms.
     try { Refusal = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(http.GetAsync(Endpoint + "/").Result.Content.ReadAsStringAsync().Result)["error"]; }
     catch (Exception) { }
    }
  }
  /// <summary>The requests the server has logged ("POST /v1/device/request"), waiting up to two seconds for at least <paramref name="count"/>.</summary>
  public string[] Requests(int count = 0) {
   // Polls every 20 ms and returns a copy once count lines exist or two seconds pass. On timeout
   // it returns fewer lines, so callers must still check the contents.
   for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(20)) lock (seen) if (seen.Count >= count || clock.ElapsedMilliseconds > 2000) return seen.ToArray();
  }
  /// <summary>
  /// Kill throws InvalidOperationException if the process has already exited. That is ignored, and
  /// the wait is capped at five seconds.
  /// </summary>
  public void Dispose() { try { server.Kill(); } catch (InvalidOperationException) { } server.WaitForExit(5000); server.Dispose(); }
 }

 public class LicenseClientTests : IClassFixture<LicenseServerFixture> {
  readonly LicenseServerFixture server;
  public LicenseClientTests(LicenseServerFixture fixture) { server = fixture; }

  /// <summary>
  /// Each client gets its own folder, the fixture's endpoint and the server public key placed next
  /// to the test binaries.
  /// </summary>
  static Client NewClient(string folder) => new Client(folder, LicenseServerFixture.Endpoint, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-public.xml")));
  /// <summary>
  /// Reads private instance fields of the form by name, so renaming those fields breaks these
  /// tests.
  /// </summary>
  static T Field<T>(ActivationForm form, string name) => (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
  /// <summary>
  /// A depth-first list of every nested control, used to find buttons by their text.
  /// </summary>
  static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

  /// <summary>Shows the form as Program does and runs <paramref name="body"/> with the form's own message pump for awaits.</summary>
  static void WithForm(Client client, Action<ActivationForm> body) {
   var previous = SynchronizationContext.Current;
   SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
   // The form is shown and pumped once before body runs. Restoring the previous context in finally
   // keeps later tests unaffected.
   try { using (var form = new ActivationForm(client)) { form.Show(); Application.DoEvents(); body(form); form.Close(); } }
   finally { SynchronizationContext.SetSynchronizationContext(previous); }
  }
  /// <summary>Clicks a button and pumps messages until <paramref name="done"/> holds or ten seconds pass.</summary>
  static void Click(Button button, Func<bool> done) {
   button.PerformClick();
   // Also returns on timeout, so the caller's assertion decides whether the wait succeeded.
   for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 10000; Thread.Sleep(20)) Application.DoEvents();
  }

  [Fact]
  public void L1_RequestNeedsConsentAndNameThenEndsInTheServersRefusal() {
   using (var client = NewClient(TestFiles.NewFolder()))
    WithForm(client, form => {
     var status = Field<Label>(form, "status"); var name = Field<TextBox>(form, "fullName"); var consent = Field<CheckBox>(form, "consent"); var code = Field<TextBox>(form, "code");
     // Counting earlier requests lets the final check ignore requests that other tests made
     // through the shared fixture.
     var before = server.Requests().Length;
     name.Text = "Ayşe Yılmaz";
     // Without consent the click stops at the consent message. done is true at once because no
     // server call follows.
     Click(form.RequestButton, () => true);
     Assert.Equal("Bilgi aktarımı için onay kutusunu işaretleyiniz.", status.Text);
     // With consent given, the padded short name " Al " is refused with the name message.
     consent.Checked = true; name.Text = " Al ";
     Click(form.RequestButton, () => true);
     Assert.Equal("Ad ve soyad giriniz.", status.Text);
     name.Text = "Ayşe Yılmaz";
     // Waits until the status shows the server's own refusal.
     Click(form.RequestButton, () => status.Text == server.Refusal);
     Assert.Equal(server.Refusal, status.Text);
     // After the refusal the code box is still empty and the button is enabled again.
     Assert.Equal("", code.Text);
     Assert.True(form.RequestButton.Enabled);
     // Only the third click reached the server.
     Assert.Equal(new[] { "POST /v1/device/request" }, server.Requests(before + 1).Skip(before));
    });
  }

  [Fact]
  public void L2_CopyHandsTheRequestCodeToTheSinkAndSaysSo() {
   using (var client = NewClient(TestFiles.NewFolder()))
    WithForm(client, form => {
     // CopySink is pointed at a list, so the copied text can be inspected.
     var status = Field<Label>(form, "status"); var code = Field<TextBox>(form, "code"); var copied = new List<string>(); form.CopySink = copied.Add;
     var before = status.Text;
     form.CopyButton.PerformClick();
     // With the code box empty, nothing reaches the sink and the status text stays the same.
     Assert.Empty(copied); Assert.Equal(before, status.Text);
     code.Text = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
     form.CopyButton.PerformClick();
     Assert.Equal(new[] { code.Text }, copied); Assert.Equal("Talep kodu kopyalandı.", status.Text);
    });
  }

  [Fact]
  public void L3_StatusCheckShowsTheServersRefusal() {
   using (var client = NewClient(TestFiles.NewFolder()))
    WithForm(client, form => {
     var status = Field<Label>(form, "status");
     var before = server.Requests().Length;
     // Refresh sends a status call, and the label ends with the server's refusal.
     Click(form.RefreshButton, () => status.Text == server.Refusal);
     Assert.Equal(server.Refusal, status.Text);
     Assert.Equal(new[] { "POST /v1/device/status" }, server.Requests(before + 1).Skip(before));
    });
  }

  [Fact]
  public void L4_PastedCodeWithBadSignatureIsRefusedAndNothingStored() {
   var folder = TestFiles.NewFolder();
   using (var client = NewClient(folder)) {
    // A licence for this very device and product, with a signature no key made.
    var now = Client.UtcMs;
    var payload = Client.B64(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
     { "type", "license" }, { "product", "UzlastirmaciAsistani" }, { "deviceId", client.DeviceId }, { "fullName", "Ayşe Yılmaz" }, { "kind", "yearly" },
     { "licenseId", Guid.NewGuid().ToString() }, { "startsAt", now }, { "serverAt", now }, { "expiresAt", now + 365L * 86400000 }, { "offlineUntil", now + 30L * 86400000 }, { "revoked", false } })));
    // 256 zero bytes stand in the signature field, the length a 2048-bit RSA signature has, and
    // the public key cannot verify them.
    var text = new JavaScriptSerializer().Serialize(new { payload, signature = Client.B64(new byte[256]) });
    Assert.Equal("Onay imzası doğrulanamadı.", Assert.Throws<InvalidOperationException>(() => client.ApplyLicenseCode(text)).Message);
    WithForm(client, form => {
     var status = Field<Label>(form, "status");
     // Through the clipboard, the paste button reports the generic retry message instead of the
     // signature message.
     Clipboard.SetText(text);
     Assert.Equal(text, Clipboard.GetText());
     Click(All(form).OfType<Button>().Single(b => b.Text == "Onay Kodunu Yapıştır"), () => true);
     Assert.Equal("Geçerli onay kodunu kopyalayıp tekrar deneyiniz.", status.Text);
    });
    // Neither attempt stored a licence file or set LastLicense, and the state still waits for
    // approval with no write rights.
    Assert.False(File.Exists(Path.Combine(folder, "license.dpapi")));
    Assert.Null(client.LastLicense);
    Assert.False(client.HasVerifiedLicense());
    var state = client.State();
    Assert.Equal("Lisans onayı bekleniyor", state.Reason);
    Assert.False(state.CanWrite);
   }
  }

  [Fact]
  public void L5_RecoveryRequestNeedsConsentAndNameThenEndsInTheServersRefusal() {
   using (var client = NewClient(TestFiles.NewFolder()))
    WithForm(client, form => {
     // The recovery button goes through the same consent and name checks as a normal request and
     // reaches the same request path.
     var status = Field<Label>(form, "status"); var name = Field<TextBox>(form, "fullName"); var recover = All(form).OfType<Button>().Single(b => b.Text == "Şifremi Unuttum — Kurtarma Talebi");
     var before = server.Requests().Length;
     name.Text = "Ayşe Yılmaz";
     Click(recover, () => true);
     Assert.Equal("Bilgi aktarımı için onay kutusunu işaretleyiniz.", status.Text);
     // The unpadded short name is refused as well.
     Field<CheckBox>(form, "consent").Checked = true; name.Text = "Al";
     Click(recover, () => true);
     Assert.Equal("Ad ve soyad giriniz.", status.Text);
     name.Text = "Ayşe Yılmaz";
     Click(recover, () => status.Text == server.Refusal);
     Assert.Equal(server.Refusal, status.Text);
     Assert.Equal(new[] { "POST /v1/device/request" }, server.Requests(before + 1).Skip(before));
    });
  }

  [Fact]
  public void L6_SelfTestExitsOneWithTheRefusalAndWritesNoResult() {
   var exe = Path.Combine(LicenseServerFixture.Build, "MellavexLisansTest.exe");
   using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --self-test") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
    // Standard output is read asynchronously while standard error is read to the end, so neither
    // pipe can block the other.
    var output = run.StandardOutput.ReadToEndAsync(); var error = run.StandardError.ReadToEnd();
    Assert.True(run.WaitForExit(60000));
    // The self-test must exit with code 1, print the server's refusal on standard error and print
    // nothing on standard output.
    Assert.Equal(1, run.ExitCode);
    // Mono may put its own X11 warnings first.
    Assert.EndsWith("Test istemcisi başlatılamadı: " + server.Refusal, error.Trim());
    Assert.Equal("", output.Result);
   }
   // No result file is left in the .local folder next to build.
   Assert.False(File.Exists(Path.Combine(LicenseServerFixture.Build, "..", ".local", "windows-test-result.json")));
  }

  [Fact]
  public void L7_UiTestDrivesTheWindowsButtonsAndWritesTheFailure() {
   // The old failure file is removed first, and File.Delete does not throw if it is missing, so
   // the read below sees only this run's output.
   var local = Path.Combine(LicenseServerFixture.Build, "..", ".local"); var failure = Path.Combine(local, "windows-ui-failure.txt"); File.Delete(failure);
   // UI test mode runs without redirection and must finish within a minute.
   using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(LicenseServerFixture.Build, "MellavexLisansTest.exe") + "\" --ui-test") { UseShellExecute = false })) Assert.True(run.WaitForExit(60000));
   // The failure file holds the expected message, and no result file was written.
   Assert.Equal("Talep kodu gerçek düğmeden oluşmadı.", File.ReadAllText(failure));
   Assert.False(File.Exists(Path.Combine(local, "windows-ui-result.json")));
  }
 }

 public class ReleaseRulesTests {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// Signs the UTF-8 bytes of the base64 payload string with SHA-256 and packs payload and
  /// signature into the same JSON shape as a licence code. The cast is needed for the SignData
  /// overload that takes an OID.
  /// </summary>
  static string Announce(RSA key, Dictionary<string, object> token) {
   var payload = Client.B64(Encoding.UTF8.GetBytes(Json.Serialize(token)));
   return Json.Serialize(new { payload, signature = Client.B64(((RSACryptoServiceProvider)key).SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"))) });
  }
  /// <summary>
  /// A release token that passes every rule. An optional name and value override one field, so that
  /// exactly one rule is broken.
  /// </summary>
  static Dictionary<string, object> Release(string name = null, object value = null) {
   var token = new Dictionary<string, object> { { "type", "release" }, { "product", "UzlastirmaciAsistani" }, { "issuedAt", Client.UtcMs }, { "version", "0.2.0.0" }, { "ready", true },
    { "url", "https://updates.example/downloads/UzlastirmaciAsistani-0.2.0.exe" }, { "sha256", new string('a', 64) }, { "bytes", 1000 } };
   if (name != null) token[name] = value;
   return token;
  }

  [Fact]
  public void M8_ValidateReleaseRefusesWhatTheRulesForbid() {
   // The test's own key, given only to its own Client: no licence-server key exists.
   using (var key = new RSACryptoServiceProvider(2048)) using (var other = new RSACryptoServiceProvider(2048))
   using (var client = new Client(TestFiles.NewFolder(), "https://lisans-test.example", key.ToXmlString(false))) {
    var current = new Version(0, 1, 1, 0);
    var good = client.ValidateRelease(Announce(key, Release()), current);
    Assert.True(good.Available);
    Assert.Equal("https://updates.example/downloads/UzlastirmaciAsistani-0.2.0.exe", good.Url);
    Action<string, string> refused = (message, text) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => client.ValidateRelease(text, current)).Message);
    // Each case breaks one rule: text padded to 24001 characters, a signature from another key,
    // another product, a token issued 8 × 86400000 ms ago, a .zip download address, a 63-character
    // hash, and 26214401 bytes, one byte more than 25 × 1048576.
    refused("Sürüm bilgisi geçersiz.", Announce(key, Release()).PadRight(24001));
    refused("Sürüm imzası doğrulanamadı.", Announce(other, Release()));
    refused("Sürüm ürünü uyuşmuyor.", Announce(key, Release("product", "BaskaUrun")));
    refused("Sürüm bilgisinin süresi dolmuş.", Announce(key, Release("issuedAt", Client.UtcMs - 8L * 86400000)));
    refused("Güncelleme adresi güvenli değil.", Announce(key, Release("url", "https://updates.example/downloads/setup.zip")));
    refused("Dosya özeti eksik.", Announce(key, Release("sha256", new string('a', 63))));
    refused("Dosya boyutu geçersiz.", Announce(key, Release("bytes", 26214401)));
   }
  }
 }
}
