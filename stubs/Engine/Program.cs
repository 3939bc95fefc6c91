// Stand-in for the host engine (MellavexAsistanMotor.exe, assembly UzlastirmaPro), a whole program
// that is not part of this project. It holds only what the Mellavex layer calls, looks up or needs
// to reach: the entry point, the user settings, the document generators and the windows.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using Mellavex.Desktop;

namespace UzlastirmaPro {
 static class Program {
  [STAThread]
  static void Main() {
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   if (!RuntimeHost.Start()) return;
   RuntimeHost.LoadLocalProfile();
   Application.Run(new islistesi());
  }
 }

 /// <summary>
 /// The engine's database access: positional parameters, reads into tables as the provider types
 /// them, and writes through the layer's licence gate.
 /// </summary>
 static class Db {
  static DbCommand Command(DbConnection connection, string sql, object[] values) {
   var command = connection.CreateCommand(); command.CommandText = sql;
   foreach (var value in values) { var parameter = command.CreateParameter(); parameter.Value = value ?? DBNull.Value; command.Parameters.Add(parameter); }
   return command;
  }
  public static DataTable Table(string sql, params object[] values) { using (DbConnection connection = RuntimeHost.OpenDatabase()) using (var command = Command(connection, sql, values)) using (var reader = command.ExecuteReader()) { var table = new DataTable(); table.Load(reader); return table; } }
  public static string Text(string sql, params object[] values) { using (DbConnection connection = RuntimeHost.OpenDatabase()) using (var command = Command(connection, sql, values)) return Convert.ToString(command.ExecuteScalar()); }
  public static int Write(string sql, params object[] values) { using (DbConnection connection = RuntimeHost.OpenDatabase()) using (var command = Command(connection, sql, values)) return LicensePolicy.InvokeInt(new Func<DbCommand, int>(target => target.ExecuteNonQuery()), command); }
 }

 /// <summary>
 /// The engine's general functions that the layer calls by name and argument count.
 /// </summary>
 public class GenelFonksiyonlar {
  public GenelFonksiyonlar(Form owner) { }
  public string DosyaNoGetir(string caseId) { return Db.Text("SELECT is_dosya_no FROM isler WHERE is_id=?", Id(caseId)); }
  public string TarafAdGetir(string partyId) { return Db.Text("SELECT taraf_ad_soyad FROM taraflar WHERE taraf_id=?", Id(partyId)); }
  public string TarafDosyaIDGetir(string partyId) { return LocalQueries.PartyCaseId(partyId); }
  public string DosyaYoluOlustur(string caseNumber) { try { return ArchivePaths.CaseDirectory(caseNumber, ""); } catch (Exception error) { RuntimeHost.RecordError(error); return "hata"; } }
  public string DosyaIsmi(string name) { return new string(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()); }
  public string EscapeString(string text) { return (text ?? "").Trim().Replace("'", "''"); }
  public bool UTFOlustur(string caseId, string partyId, string directory, string fileName, string offer, string format, string unused, bool overwrite, bool open, string extra) {
   var values = CaseValues(caseId, DateTime.Today); values["XXTarafAdXX"] = TarafAdGetir(partyId); values["XXTeklifXX"] = offer;
   values["XXBeyanXX"] = LegalText.Current("İnceleyip 3 Gün içinde beyanda bulunmak istiyorum.");
   return Generate("uzlasma_teklif_formu", directory, fileName, values);
  }
  public bool DAVETMEKTUBUOlustur(string caseId, string partyId, string directory, string fileName, string text, string format, string unused, bool overwrite) {
   var values = CaseValues(caseId, DateTime.Today); values["XXTarafAdXX"] = TarafAdGetir(partyId); values["XXTarafAdresXX"] = Db.Text("SELECT taraf_adres FROM taraflar WHERE taraf_id=?", Id(partyId));
   return Generate("davet_mektubu", directory, fileName, values);
  }
  public bool TEBLIGATUSTYAZIOlustur(string[] partyIds, string notificationId, string directory, string fileName, string format, string unused, bool overwrite, string date) {
   var values = CaseValues(TarafDosyaIDGetir(partyIds.FirstOrDefault()), DateTime.ParseExact(date, "dd/MM/yyyy", CultureInfo.CurrentCulture));
   values["XXTaraflarXX"] = string.Join(", ", partyIds.Select(TarafAdGetir)); values["XXTebligatNoXX"] = notificationId;
   return Generate("tebligat_ust_yazisi", directory, fileName, values);
  }
  static int Id(string text) { int id; return int.TryParse(text, out id) ? id : 0; }
  /// <summary>
  /// The case's and the user's values. A prosecution case names its office after the city, which
  /// DocumentFields.NormalizeValues then trims from the city.
  /// </summary>
  static System.Collections.Generic.Dictionary<string, string> CaseValues(string caseId, DateTime date) {
   var cases = Db.Table("SELECT is_dosya_no,is_birim,is_mahkeme,is_adliye FROM isler WHERE is_id=?", Id(caseId));
   if (cases.Rows.Count == 0) throw new InvalidDataException("Dosya bulunamadı.");
   var row = cases.Rows[0]; var city = Convert.ToString(row["is_adliye"]);
   var user = Db.Table("SELECT kullanici_ad,kullanici_soyad,kullanici_cep,kullanici_sicil FROM kullanicilar WHERE kullanici_id=?", Id(Properties.Settings.Default.kullanici_id)).Rows.Cast<DataRow>().FirstOrDefault();
   return new System.Collections.Generic.Dictionary<string, string> {
    { "XXDosyaNoXX", Convert.ToString(row["is_dosya_no"]) }, { "XXDosyaSehirXX", city },
    { "XXSavcilikYadaMahkemeXX", Convert.ToString(row["is_birim"]) == "Mahkeme" ? Convert.ToString(row["is_mahkeme"]) : city.Contains("Cumhuriyet Başsavcılığı") ? city : city + " Cumhuriyet Başsavcılığı" },
    { "XXUzlastirmaciAdXX", user == null ? "" : user["kullanici_ad"] + " " + user["kullanici_soyad"] }, { "XXUzlastirmaciTelXX", user == null ? "" : Convert.ToString(user["kullanici_cep"]) },
    { "XXUzlastirmaciSicilXX", user == null ? "" : Convert.ToString(user["kullanici_sicil"]) }, { "XXTarihXX", date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) } };
  }
  /// <summary>
  /// The user's personal template when there is one, else the installed one, copied through the
  /// layer's hook and filled in place under temp/; a document for a folder outside temp/ is filled
  /// in a working folder and saved there through the hook. False when the layer refuses a copy.
  /// </summary>
  static bool Generate(string key, string directory, string fileName, System.Collections.Generic.Dictionary<string, string> values) {
   var personal = Path.Combine(RuntimeHost.Root, "templateuser", key + "_" + Properties.Settings.Default.kullanici_id + ".docx");
   var working = Path.GetFullPath(directory).StartsWith(Path.GetFullPath(Path.Combine(RuntimeHost.Root, "temp")) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? directory : Path.Combine(RuntimeHost.Root, "temp", "engine-" + Guid.NewGuid().ToString("N"));
   if (DocumentActions.CopyGenerated(File.Exists(personal) ? personal : Path.Combine(RuntimeHost.Root, "template", key + ".sbl"), working, fileName) != 1) return false;
   var filled = DocumentFields.NormalizeValues(string.Join("]", values.Keys), string.Join("]", values.Values.Select(value => (value ?? "").Replace("]", ")")))).Split(']');
   using (var package = ZipFile.Open(Path.Combine(working, fileName), ZipArchiveMode.Update)) {
    var entry = package.GetEntry("word/document.xml"); string xml;
    using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
    int index = 0; foreach (var marker in values.Keys) xml = xml.Replace(marker, SecurityElement.Escape(filled[index++]));
    entry.Delete(); using (var writer = new StreamWriter(package.CreateEntry("word/document.xml").Open())) writer.Write(xml);
   }
   return working == directory || DocumentActions.CopyGenerated(Path.Combine(working, fileName), directory, fileName) == 1;
  }
 }
}

namespace UzlastirmaPro.Properties {
 /// <summary>
 /// The engine's image that the layer compares the delivery picture with: a blank placeholder, a
 /// new object on every read, as a resource manager gives it.
 /// </summary>
 internal static class Resources {
  internal static System.Drawing.Bitmap dosyayiyenidenac { get { return new System.Drawing.Bitmap(1, 1); } }
 }

 /// <summary>
 /// The engine's user settings that the layer reads and writes.
 /// </summary>
 internal sealed class Settings : ApplicationSettingsBase {
  static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());
  public static Settings Default { get { return defaultInstance; } }
  /// <summary>
  /// Mono's settings provider saves a setting that was never assigned in this session as empty,
  /// which would lose kullanici_id; assigning each its own value first saves every value held.
  /// </summary>
  public override void Save() { foreach (SettingsProperty property in Properties) this[property.Name] = this[property.Name]; base.Save(); }
  [UserScopedSetting, DefaultSettingValue("1")] public string kullanici_id { get { return (string)this["kullanici_id"]; } set { this["kullanici_id"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_ad { get { return (string)this["kullanici_ad"]; } set { this["kullanici_ad"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_soyad { get { return (string)this["kullanici_soyad"]; } set { this["kullanici_soyad"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_sicil { get { return (string)this["kullanici_sicil"]; } set { this["kullanici_sicil"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_tc { get { return (string)this["kullanici_tc"]; } set { this["kullanici_tc"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_cep { get { return (string)this["kullanici_cep"]; } set { this["kullanici_cep"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_sehir { get { return (string)this["kullanici_sehir"]; } set { this["kullanici_sehir"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_adres { get { return (string)this["kullanici_adres"]; } set { this["kullanici_adres"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_banka { get { return (string)this["kullanici_banka"]; } set { this["kullanici_banka"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_iban_no { get { return (string)this["kullanici_iban_no"]; } set { this["kullanici_iban_no"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_sabit_dosya { get { return (string)this["kullanici_sabit_dosya"]; } set { this["kullanici_sabit_dosya"] = value; } }
  [UserScopedSetting, DefaultSettingValue("")] public string kullanici_utf_taraf_id { get { return (string)this["kullanici_utf_taraf_id"]; } set { this["kullanici_utf_taraf_id"] = value; } }
  [UserScopedSetting, DefaultSettingValue("0")] public string kullanici_sabit_tebligat_id { get { return (string)this["kullanici_sabit_tebligat_id"]; } set { this["kullanici_sabit_tebligat_id"] = value; } }
  [UserScopedSetting, DefaultSettingValue("-1")] public string kullanici_dosya_duzenle_id { get { return (string)this["kullanici_dosya_duzenle_id"]; } set { this["kullanici_dosya_duzenle_id"] = value; } }
 }
}
