/*
 * Adds a license status button to a main form's tool panel and keeps its text current. Under
 * enforcement it reuses LicensePolicy.Client and shows the policy's state. It also adds a
 * login-password button and the update UI, and refreshes every minute. Otherwise it builds a
 * private client, reads the stored token itself and disposes that client when the form closes.
 * Clicking the status button opens the activation dialog and refreshes the text afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mellavex.Lisans.Test;

namespace Mellavex.Desktop {
 public static class MellavexLicenseUi {
  /// <summary>
  /// Needs a "MellavexTools" panel. With no panel, or with the status button already present,
  /// nothing is added.
  /// </summary>
  public static void Attach(Form main) {
   var tools=CorporateUi.Descendants(main).OfType<FlowLayoutPanel>().FirstOrDefault(panel=>panel.Name=="MellavexTools");
   if(tools==null || tools.Controls.ContainsKey("MellavexLicenseStatus"))return;
   var runtimeRoot=Path.GetDirectoryName(typeof(Client).Assembly.Location);
   var storage=System.IO.Path.Combine(RuntimeHost.Root,"settings","license-test");
   var definition=Convert.ToBoolean(AppDomain.CurrentDomain.GetData("MellavexLicenseSyntheticTest")??false)?"synthetic-main-qa":null;
   // Storage path, server key and definition match LicensePolicy.Initialize, so the private client
   // reads the same stored license.
   var client=LicensePolicy.Enforced ? LicensePolicy.Client : new Client(storage,"https://lisans-test.example",File.ReadAllText(Path.Combine(runtimeRoot,"server-public.xml")),definition);
   var button=new Button{Name="MellavexLicenseStatus",Text="Lisans: Onay bekleniyor (test)",AutoSize=true,Height=32,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(36,111,168),ForeColor=Color.White};
   Action refresh=()=>{
    // Under enforcement the text shows the state's reason, and the button turns red when writing
    // is not allowed.
    if(LicensePolicy.Enforced){var state=client.State();button.Text="Lisans: "+state.Reason+" (test)";button.BackColor=state.CanWrite?Color.FromArgb(36,111,168):Color.FromArgb(170,48,48);return;}
    try{
     // Any failure below, whether in reading, decrypting, parsing or verifying, lands in the catch
     // and shows the verification-needed text.
     var tokenFile=Path.Combine(storage,"license.dpapi");
     // With no token file the initial pending text stays.
     if(!File.Exists(tokenFile))return;
     // The file is DPAPI-protected for the current user; it is decrypted and then parsed as a JSON
     // object before client verification.
     var token=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(tokenFile),null,System.Security.Cryptography.DataProtectionScope.CurrentUser)));
     var payload=client.VerifyToken(token,"license");
     var now=Client.UtcMs;
     var server=Convert.ToInt64(payload["serverAt"]);
     // A server time more than five minutes ahead of the local clock gives the clock warning: now
     // 1,000,000 ms and serverAt 1,400,000 ms gives 1,300,000 < 1,400,000. Otherwise the remaining
     // days are rounded up, so 1.5 days left shows 2 and a past expiry shows 0.
     if(now+5*60*1000L<server) button.Text="Lisans: Bilgisayar saatini kontrol edin";
     else if(Convert.ToBoolean(payload["revoked"])) button.Text="Lisans: İptal edilmiş (test)";
     else if(payload["expiresAt"]==null) button.Text="Lisans: Süresiz (test)";
     else { var days=Math.Max(0,(int)Math.Ceiling((Convert.ToInt64(payload["expiresAt"])-now)/86400000.0)); button.Text="Lisans: "+days+" gün kaldı (test)"; }
    }catch{button.Text="Lisans: Doğrulama gerekli (test)";}
   };
   // Refreshing after the dialog closes shows any activation done in it.
   button.Click+=(_,__)=>{using(var form=new ActivationForm(client))form.ShowDialog(main);refresh();};
   tools.Controls.Add(button);refresh();
   if(LicensePolicy.Enforced){
    var security=new Button{Name="MellavexLoginSecurity",Text="Giriş Şifresi",AutoSize=true,Height=32};
    security.Click+=(_,__)=>LoginSecurity.ShowChange(main);
    tools.Controls.Add(security);
    UpdateUi.Attach(main,client);
    // The timer is disposed with the form so its ticks stop after close.
    var timer=new Timer{Interval=60000}; timer.Tick+=(_,__)=>refresh(); timer.Start(); main.FormClosed+=(_,__)=>timer.Dispose();
   }
   main.FormClosed+=(_,__)=>{ if(!LicensePolicy.Enforced)client.Dispose(); };
  }
 }
}
