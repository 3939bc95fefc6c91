using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Mellavex.Desktop {
 /// <summary>
 /// The layer's view of the engine it is hooked into: the user workspace, the engine's assembly and
 /// settings, its database and the layer's logs.
 /// </summary>
 public static class RuntimeHost {
  static readonly object LogLock = new object();
  static readonly HashSet<Form> Joined = new HashSet<Form>();
  /// <summary>
  /// The engine's Main calls this first: taskbar identity, the licence client, then the licence
  /// gate and the sign-in. False means either was not passed and the engine ends. Afterwards every
  /// form of the engine's assembly is joined to the layer when it opens. The join's Idle handler is
  /// added before the window policy's, so each form is reflowed before it is fitted to the screen.
  /// </summary>
  public static bool Start() {
   Application.Idle += (_, __) => { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) Join(form); };
   WindowPolicy.Initialize(); LicensePolicy.Initialize();
   return LicensePolicy.EnsureAccess() && LoginSecurity.EnsureAuthenticated();
  }
  /// <summary>
  /// The layer's own dialogs are not the engine's and are left alone. The main window also gets the
  /// MellavexTools panel with the licence status, and its task list once it is shown.
  /// </summary>
  internal static void Join(Form form) {
   if (form.GetType().Assembly != Engine || !Joined.Add(form)) return; form.Disposed += (_, __) => Joined.Remove(form);
   CorporateUi.Apply(form);
   if (form.GetType().Name != "islistesi") return;
   form.Controls.Add(new FlowLayoutPanel { Name = "MellavexTools", Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(8, 4, 8, 4), BackColor = CorporateUi.Background });
   MellavexLicenseUi.Attach(form);
   if (form.Visible) CorporateUi.ActivateTasks(form); else form.Shown += (_, __) => CorporateUi.ActivateTasks(form);
  }
  /// <summary>
  /// The user workspace: ProfileRunner's domain has it as its base directory.
  /// </summary>
  public static string Root { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); } }
  /// <summary>
  /// The engine's assembly as loaded in this domain (simple name UzlastirmaPro).
  /// </summary>
  public static Assembly Engine { get { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "UzlastirmaPro") ?? Assembly.Load("UzlastirmaPro"); } }
  public static ApplicationSettingsBase Settings { get { return (ApplicationSettingsBase)Engine.GetType("UzlastirmaPro.Properties.Settings", true).GetProperty("Default", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null); } }
  /// <summary>
  /// Made through LicensePolicy.CreateConnection, so without write rights it opens read-only.
  /// </summary>
  public static OleDbConnection OpenDatabase() { var connection = LicensePolicy.CreateConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(Root, "settings", "db.mdb")); try { connection.Open(); return connection; } catch { connection.Dispose(); throw; } }
  public static void RecordError(Exception error) { Log("errors.jsonl", new { utc = DateTime.UtcNow.ToString("o"), type = error.GetType().FullName, message = error.Message, detail = error.ToString() }); }
  public static void TrackDocument(string path) { Log("documents.jsonl", new { utc = DateTime.UtcNow.ToString("o"), action = "open", path }); }
  public static void NoteSaved(string source, string directory, string fileName) { Log("documents.jsonl", new { utc = DateTime.UtcNow.ToString("o"), action = "saved", source, directory, fileName }); }
  /// <summary>
  /// Same pairs as ProfileEditor writes: ek1 is the city, ek3 the bank, ek4 the IBAN.
  /// </summary>
  public static void LoadLocalProfile() {
   string[,] pairs = { { "kullanici_ad", "kullanici_ad" }, { "kullanici_soyad", "kullanici_soyad" }, { "kullanici_sicil", "kullanici_sicil" }, { "kullanici_tc", "kullanici_tc" }, { "kullanici_cep", "kullanici_cep" }, { "kullanici_ek1", "kullanici_sehir" }, { "kullanici_adres", "kullanici_adres" }, { "kullanici_ek3", "kullanici_banka" }, { "kullanici_ek4", "kullanici_iban_no" } };
   var settings = Settings;
   using (var connection = OpenDatabase()) using (var command = new OleDbCommand("SELECT * FROM kullanicilar WHERE kullanici_id=?", connection)) {
    command.Parameters.AddWithValue("id", Convert.ToInt32(settings["kullanici_id"]));
    using (var reader = command.ExecuteReader()) {
     if (!reader.Read()) throw new InvalidDataException("Yerel kullanıcı kaydı bulunamadı.");
     for (int i = 0; i < pairs.GetLength(0); i++) settings[pairs[i, 1]] = Convert.ToString(reader[pairs[i, 0]]);
    }
   }
  }
  static void Log(string file, object entry) {
   var directory = Path.Combine(Root, "logs"); Directory.CreateDirectory(directory);
   lock (LogLock) File.AppendAllText(Path.Combine(directory, file), new JavaScriptSerializer().Serialize(entry) + Environment.NewLine, new UTF8Encoding(false));
  }
 }
}
