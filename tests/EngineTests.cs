/*
 * Runs the engine's entry points against a fresh workspace: the licence-gated start, notification
 * documents, template fallback, the sign-in password, the profile dialog, office conversion and
 * the offer form with its archive. The settings field holds what Workspace.Fresh returns, and
 * xUnit creates a new instance for every fact, so each test begins with fresh data and can read
 * back what the code under test stored. Dialogs are driven through Workspace.Closing, which
 * matches forms by a predicate and may run an action on the matching one.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mellavex.Desktop;
using Mellavex.Lisans.Test;
using UzlastirmaPro;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>
 /// The engine stand-in joined to the layer: the start behind the licence gate and the documents
 /// its generators make through the layer's hooks.
 /// </summary>
 public class EngineTests {
  readonly ApplicationSettingsBase settings = Workspace.Fresh();
  /// <summary>
  /// Options for case 1 and parties 1 and 2 that keep existing files, so a second run gets numbered
  /// names instead of overwriting.
  /// </summary>
  static NotificationOptions Notifications(string destination) { return new NotificationOptions { CaseId = 1, PartyIds = new[] { 1, 2 }, Destination = destination, KeepExisting = true, MergePdf = false, Offers = false, InvitationFormat = ".docx", CoverFormat = ".udf" }; }

  [Fact]
  public void StartWithoutLicenceShowsActivationAndEnds() {
   try {
    bool started = true;
    // started begins as true, so the assertion below shows that Start itself returned false.
    var closed = Workspace.Closing(form => form is ActivationForm, () => started = RuntimeHost.Start());
    Assert.False(started);
    Assert.Contains(closed, form => form.Text == "Uzlaştırmacı Asistanı — Demo / Lisans Onayı Gerekli");
    // Stopping at the gate leaves enforcement on and writing off.
    Assert.True(LicensePolicy.Enforced); Assert.False(LicensePolicy.CanWrite);
   } finally { Workspace.ResetLicence(); }
  }

  [Fact]
  public void NotificationDocumentsAreWrittenNumberedAndRefusedBeforeWriting() {
   var destination = TestFiles.NewFolder(); var options = Notifications(destination);
   // In the users' culture, whose date separator is a dot.
   var culture = System.Threading.Thread.CurrentThread.CurrentCulture; System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
   string[] first;
   try { first = NotificationWorkflow.Generate(null, options, null); } finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
   // Each party gets a folder named after the party and its id, holding its invitation, and one
   // cover letter sits at the destination root. Invitations come first, then the cover.
   Assert.Equal(new[] { Path.Combine(destination, "Ayşe Yılmaz-1", "DavetMektubu.docx"), Path.Combine(destination, "Mehmet Demir-2", "DavetMektubu.docx"), Path.Combine(destination, "TebligatUstYazisi.udf") }, first);
   var invitation = TemplateRuntime.ReadText(first[0]);
   Assert.Contains("Sayın Ayşe Yılmaz", invitation); Assert.Contains("2026/101 numaralı", invitation);
   // No XX placeholder is left unreplaced.
   Assert.Contains("Ankara, ", invitation); Assert.DoesNotContain("XX", invitation);
   // The .udf file is a zip archive whose content.xml lists both party names, separated by a comma
   // and a space.
   using (var zip = System.IO.Compression.ZipFile.OpenRead(first[2])) using (var reader = new StreamReader(zip.GetEntry("content.xml").Open())) Assert.Contains("Ayşe Yılmaz, Mehmet Demir", reader.ReadToEnd());
   var second = NotificationWorkflow.Generate(null, options, null);
   // A second run with KeepExisting gives the existing names a (2) suffix.
   Assert.Equal(Path.Combine(destination, "TebligatUstYazisi (2).udf"), second[2]);
   Assert.Equal(Path.Combine(destination, "Ayşe Yılmaz-1", "DavetMektubu (2).docx"), second[0]);
   var written = Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length;
   // Party 3 belongs to case 2, so asking for it under case 1 must be refused.
   Workspace.Execute("INSERT INTO taraflar (taraf_id,taraf_dosya_id,taraf_ad_soyad) VALUES (3,2,'Başka Dosya')");
   // Three invalid option sets: a party from another case, nothing to produce, and an unsupported
   // cover format. Each one throws InvalidDataException.
   foreach (var refused in new Action<NotificationOptions>[] { o => o.PartyIds = new[] { 1, 3 }, o => o.Invitations = o.Cover = false, o => o.CoverFormat = ".rtf" }) {
    var wrong = Notifications(destination); refused(wrong);
    Assert.Throws<InvalidDataException>(() => NotificationWorkflow.Generate(null, wrong, null));
   }
   // The file count does not change, which shows that every refusal happens before anything is
   // written.
   Assert.Equal(written, Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length);
  }

  [Fact]
  public void OutdatedPersonalTemplateGivesWayToTheCurrentDefault() {
   // A personal invitation template with the old wording. Generation is expected to use the
   // current factory default instead and to log that choice.
   var personal = TestFiles.Word(Path.Combine(RuntimeHost.Root, "templateuser", "davet_mektubu_1.docx"), "Sayın XXTarafAdXX", "Teklifi inceleyip 3 gün içinde bildiriniz.");
   // The log is cleared so that Single finds exactly the one entry from this run.
   var log = Path.Combine(RuntimeHost.Root, "logs", "template-resolution.jsonl"); if (File.Exists(log)) File.Delete(log);
   var options = Notifications(TestFiles.NewFolder()); options.Cover = false; options.PartyIds = new[] { 1 };
   var text = TemplateRuntime.ReadText(NotificationWorkflow.Generate(null, options, null)[0]);
   Assert.Contains("DAVET MEKTUBU", text); Assert.DoesNotContain("3 gün", text);
   var entry = File.ReadAllLines(log).Single(); Assert.Contains("current-factory-template", entry); Assert.Contains("davet_mektubu_1.docx", entry);
   // A template is copied for generation only into temp/, whatever file name the engine passes.
   var outside = Path.Combine(RuntimeHost.Root, "davet-" + Guid.NewGuid().ToString("N") + ".docx");
   // A target outside temp/ gives 0, and no file is created there.
   Assert.Equal(0, TemplateRuntime.CopyForGeneration(Path.Combine(RuntimeHost.Root, "template", "davet_mektubu.sbl"), TestFiles.NewFolder(), outside));
   Assert.False(File.Exists(outside));
   // With the template removed from both template and FactoryTemplates, generation fails. Its
   // innermost exception is InvalidDataException, even when something wraps it.
   foreach (var folder in new[] { "template", "FactoryTemplates" }) File.Delete(Path.Combine(RuntimeHost.Root, folder, "davet_mektubu.sbl"));
   var error = Assert.ThrowsAny<Exception>(() => NotificationWorkflow.Generate(null, options, null));
   Assert.IsType<InvalidDataException>(error.GetBaseException());
  }

  [Fact]
  public void SignInPasswordIsChangedInTheDatabaseAndTheStore() {
   // A fresh workspace has no password, and a three-letter password is refused.
   Assert.False(LoginSecurity.HasPassword());
   Assert.Throws<InvalidOperationException>(() => LoginSecurity.ChangePassword("", "abc", null));
   LoginSecurity.ChangePassword("", "gizli1", null);
   // The value saved in the user row starts with SK1.
   Assert.True(LoginSecurity.HasPassword()); Assert.StartsWith("SK1", Workspace.Scalar("SELECT kullanici_ek2 FROM kullanicilar WHERE kullanici_id=1"));
   // A wrong current password is refused with this exact message, and the change to gizli2 does
   // not happen.
   Assert.Equal("Mevcut şifre yanlış.", Assert.Throws<InvalidOperationException>(() => LoginSecurity.ChangePassword("yanlış", "gizli2", null)).Message);
   LoginSecurity.ChangePassword("gizli1", "gizli2", null);
  }

  [Fact]
  public void ProfileEditorSavesTheProfileAndReloadsTheSettings() {
   Workspace.Closing(form => form.Text == "Yerel belge bilgileri", () => ProfileEditor.Show(null), dialog => {
    // The text boxes are addressed by position (0, 5 and 8), matching the settings checked below.
    // Reordering the dialog's boxes breaks these indices.
    var boxes = CorporateUi.Descendants(dialog).OfType<TextBox>().ToArray(); boxes[0].Text = "Deniz"; boxes[5].Text = "Ankara"; boxes[8].Text = "TR00 0001";
    CorporateUi.Descendants(dialog).OfType<Button>().Single(button => button.Text == "Kaydet").PerformClick();
   });
   // The profile goes to the database and is also reloaded into settings.
   Assert.Equal("Ankara", Workspace.Scalar("SELECT kullanici_ek1 FROM kullanicilar WHERE kullanici_id=1"));
   Assert.Equal("Deniz", settings["kullanici_ad"]); Assert.Equal("Ankara", settings["kullanici_sehir"]); Assert.Equal("TR00 0001", settings["kullanici_iban_no"]);
  }

  [Fact]
  public void OfficeConversionEndsInItsOwnErrorPath() {
   var folder = TestFiles.NewFolder(); TestFiles.Word(Path.Combine(folder, "belge.docx"), "Deneme"); bool converted = true;
   // LegacyConvert shows a message box titled with the product name and returns false, and no PDF
   // appears.
   Assert.NotEmpty(Workspace.Closing(form => form.Text == Brand.ProductName, () => converted = DocumentExportService.LegacyConvert(null, "belge.docx", folder, "pdf")));
   Assert.False(converted); Assert.False(File.Exists(Path.Combine(folder, "belge.pdf")));
  }

  [Fact]
  public void OfferFormArchivesTheOfferThatPrepareOfferReturns() {
   // Outside temp/, as an archive is.
   var archive = Path.Combine(RuntimeHost.Root, "archive-" + Guid.NewGuid().ToString("N"));
   try {
    ArchivePaths.Configure(archive, false); settings["kullanici_sabit_dosya"] = "1"; settings["kullanici_utf_taraf_id"] = "1";
    using (var form = Workspace.Show(new UzlastirmaTeklifFormu())) {
     Workspace.Find<TextBox>(form, "textBox1").Text = "Taraflar EDİMLİ UZLAŞMA ile anlaşabilir.";
     string said = null;
     // Clicking save shows a notice. Its text is captured before the notice is closed, because the
     // click does not return while the notice is open.
     Workspace.Closing(notice => notice.Text == Brand.ProductName, () => Workspace.Find<Button>(form, "button1").PerformClick(), notice => { said = CorporateUi.Descendants(notice).OfType<TextBox>().Single().Text; notice.Close(); });
     Assert.Equal("Teklif kaydedildi.", said);
    }
    // The archived file is expected under the current year's folder, in a folder named after the
    // case.
    var archived = Path.Combine(archive, DateTime.Today.Year.ToString(), "2026_101", "UTeklifFormu-2026_101-Ayşe Yılmaz.docx");
    // The uppercase phrase must appear in the document body as a run of its own with bold
    // formatting.
    using (var zip = System.IO.Compression.ZipFile.OpenRead(archived)) Assert.Contains(System.Xml.Linq.XDocument.Load(zip.GetEntry("word/document.xml").Open()).Descendants(TestFiles.W + "r"), run => run.Value == "EDİMLİ UZLAŞMA" && run.Descendants(TestFiles.W + "b").Any());
    var before = File.ReadAllBytes(archived);
    // PrepareOffer returns the path that is already archived and does not rewrite its bytes.
    Assert.Equal(archived, DocumentActions.PrepareOffer());
    Assert.Equal(before, File.ReadAllBytes(archived));
   } finally { File.Delete(Path.Combine(RuntimeHost.Root, "settings", "archive-location.xml")); }
  }
 }
}
