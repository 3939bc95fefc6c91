/*
 * Adds an update-check button to the main form's tool panel and keeps its label current. Attach
 * reads the installed file version and hands the client's check, a shell-open action and a message
 * box to AttachCore, which works only through these delegates. Checks run once after startup, on
 * each timer tick, when the network returns, and on click. The closures share busy, next, found
 * and the button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Mellavex.Lisans.Test;

namespace Mellavex.Desktop
{
    public static class UpdateUi
    {
static void Open(string url){Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
public static void Attach(Form main,Client client){
// The version comes from the FileVersion of the assembly holding RuntimeHost; the Version
// constructor throws if that string is null or malformed.
var current=new Version(FileVersionInfo.GetVersionInfo(typeof(RuntimeHost).Assembly.Location).FileVersion);
AttachCore(main,current,client.CheckUpdate,Open,m=>UiNotice.Show(main,m,"Güncelleme",MessageBoxButtons.OK,MessageBoxIcon.Information));
}
internal static void AttachCore(Form main,Version current,Func<Version,Task<ReleaseInfo>> request,Action<string> open,Action<string> notify){
// If the MellavexTools panel is missing or the button already exists, nothing is added, so a
// second call adds no second button.
var tools=CorporateUi.Descendants(main).OfType<FlowLayoutPanel>().FirstOrDefault(p=>p.Name=="MellavexTools");if(tools==null||tools.Controls.ContainsKey("MellavexUpdateStatus"))return;
var button=new Button{Name="MellavexUpdateStatus",Text="Güncellemeyi Denetle",AutoSize=true,Height=32};tools.Controls.Add(button);
bool busy=false;DateTime next=DateTime.MinValue,lastConnectivityProbe=DateTime.MinValue;ReleaseInfo found=null;
// busy stops overlapping checks. Background checks, tried on each one-minute tick, wait until next
// (30 minutes after success, 5 after failure); clicks ignore it. IsDisposed is checked again after the await because the form
// may close meanwhile.
Func<bool,Task> check=async interactive=>{if(busy||(!interactive&&DateTime.UtcNow<next)||main.IsDisposed)return;busy=true;button.Enabled=false;button.Text="Güncelleme denetleniyor…";try{ReleaseInfo r=await request(current);if(main.IsDisposed)return;found=r.Available?r:null;if(r.Available){button.Text="Güncelleme var · "+r.Version;if(interactive)notify("Yeni sürüm: "+r.Version+". İndirmek için Güncelleme var düğmesine basınız. Kurulumdan önce programı kapatınız; mevcut kayıtlarınızı yedekleyiniz.");}else if(!r.Published){button.Text="İndirme henüz yayımlanmadı";if(interactive)notify("Sürüm sunucusuna bağlanıldı. Yeni kurulumun indirmesi henüz yayımlanmadı. Kurulu sürüm: "+current+".");}else{button.Text="Güncelsiniz · "+current;if(interactive)notify("Güncelsiniz. Kurulu sürüm: "+current+".");}next=DateTime.UtcNow.AddMinutes(30);}catch{found=null;if(!main.IsDisposed){button.Text="Denetim başarısız — tekrar dene";if(interactive)notify("Güncelleme bilgisi alınamadı veya imzası doğrulanamadı. İnternet bağlantısını kontrol edip tekrar deneyiniz. Mevcut program ve kayıtlarınız korunur.");}next=DateTime.UtcNow.AddMinutes(5);}finally{busy=false;if(!main.IsDisposed)button.Enabled=true;}};
// Once a release has been found, a click opens its Url instead of checking again; if opening
// fails, only a notice is shown.
button.Click+=async(s,a)=>{if(found!=null){try{open(found.Url);}catch{notify("İndirme bağlantısı açılamadı. Varsayılan tarayıcınızı kontrol ediniz.");}return;}await check(true);};
var timer=new Timer{Interval=60*1000};timer.Tick+=async(s,a)=>await check(false);timer.Start();
// When the network comes back, next is cleared so a background check runs at once. The work is
// marshalled to the UI thread, and lastConnectivityProbe limits this to one check per minute.
NetworkAvailabilityChangedEventHandler connected=(sender,args)=>{if(!args.IsAvailable||main.IsDisposed||!main.IsHandleCreated)return;try{main.BeginInvoke((Action)(async()=>{if(DateTime.UtcNow-lastConnectivityProbe<TimeSpan.FromMinutes(1))return;lastConnectivityProbe=DateTime.UtcNow;next=DateTime.MinValue;await check(false);}));}catch(InvalidOperationException){}};
// Removing the handler on close stops the static event from keeping a reference to the closed
// form.
NetworkChange.NetworkAvailabilityChanged+=connected;main.FormClosed+=delegate{timer.Dispose();NetworkChange.NetworkAvailabilityChanged-=connected;};
// The first check is queued rather than awaited, so it runs after Attach returns.
main.BeginInvoke((Action)(async()=>await check(false)));
}
}
}
