/*
 * Holds the process-wide license client and turns its state into write permission. Initialize
 * builds the client once. EnsureAccess blocks on an activation dialog until a verified license
 * exists, and it uses Client without a null check, so Initialize must run first. CanWrite gates
 * writes in three ways: DemandWrite throws, connections open read-only, and delegate calls on
 * database commands are refused.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mellavex.Lisans.Test;

namespace Mellavex.Desktop {
 public static class LicensePolicy {
  public static bool Enforced {get;private set;}
  public static Client Client {get;private set;}
  public static void Initialize() {
   if(Client!=null)return; var runtimeRoot=Path.GetDirectoryName(typeof(Client).Assembly.Location); Enforced=true;
   // An AppDomain data flag selects the synthetic definition; when the flag is absent or false the
   // definition is null.
   var definition=Convert.ToBoolean(AppDomain.CurrentDomain.GetData("MellavexLicenseSyntheticTest")??false)?"synthetic-main-qa":null;
   Client=new Client(Path.Combine(RuntimeHost.Root,"settings","license-test"),"https://lisans-test.example",File.ReadAllText(Path.Combine(runtimeRoot,"server-public.xml")),definition);
  }
  public static bool EnsureAccess() {
   if(Client.HasVerifiedLicense())return true;
   using(var form=new ActivationForm(Client)) using(var timer=new Timer{Interval=500}) {
    form.Text="Uzlaştırmacı Asistanı — Demo / Lisans Onayı Gerekli";
    foreach(var label in CorporateUi.Descendants(form).OfType<Label>()) if(label.Text.StartsWith("Test ekranıdır.")) label.Text="İlk kullanım için yönetici onaylı demo veya lisans gereklidir. Onaylanana kadar dosyalarınız açılmaz.";
    // Polling every 500 ms closes the dialog by itself once verification succeeds. The result is
    // checked again afterwards because the user may simply close the dialog.
    timer.Tick+=(_,__)=>{ if(Client.HasVerifiedLicense())form.Close(); }; timer.Start(); form.ShowDialog(); timer.Stop();
   }
   return Client.HasVerifiedLicense();
  }
  /// <summary>
  /// Writing is always allowed when not enforced; under enforcement a null Client also denies it.
  /// </summary>
  public static bool CanWrite { get { return !Enforced || Client!=null && Client.State().CanWrite; } }
  public static void DemandWrite() { if(!CanWrite) throw new InvalidOperationException("Yeni kayıt ve değişiklik için geçerli demo veya lisans gereklidir. Mevcut kayıtları görüntüleyebilir, belgelerinizi dışa aktarabilir ve yedekleyebilirsiniz."); }
  /// <summary>
  /// Without write permission the same connection string is opened with Mode set to Read.
  /// </summary>
  public static OleDbConnection CreateConnection(string text) { var builder=new OleDbConnectionStringBuilder(text); if(!CanWrite) builder["Mode"]="Read"; return new OleDbConnection(builder.ConnectionString); }
  /// <summary>
  /// Any DbCommand target demands write access first. DynamicInvoke wraps errors in
  /// TargetInvocationException, and the inner exception is rethrown with its original stack trace,
  /// so the final throw is not reached.
  /// </summary>
  public static int InvokeInt(Delegate operation,object target) { if(target is System.Data.Common.DbCommand) DemandWrite(); try { return Convert.ToInt32(operation.DynamicInvoke(target)); } catch(System.Reflection.TargetInvocationException exception) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException??exception).Throw(); throw; } }
 }
}
