/*
 * Keeps a per-user RSA device key, signs JSON requests to a licensing endpoint, and checks
 * server-signed tokens against a fixed public key before trusting them. Call posts a signed
 * payload, and any token in the reply goes through VerifyToken, which caches license tokens in a
 * DPAPI-protected file under root. State and HasVerifiedLicense reload that file with
 * readingCached set so verification does not rewrite it. State also keeps a protected clock file
 * to catch the system clock being set back. Recovery grants and release manifests are verified
 * with the same public key and then checked for product, age and format.
 */
#pragma warning disable 162,1591,1574
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace Mellavex.Lisans.Test {
public sealed class Client : IDisposable {
 /// <summary>
 /// readingCached is true only while a cached license is being re-verified, and lastClockSave
 /// throttles writes of the clock file.
 /// </summary>
 readonly string root; readonly string machineOverride; readonly RSACryptoServiceProvider rsa; public string Endpoint; public string PublicXml; bool readingCached; long lastClockSave; string lastToken; Dictionary<string,object> lastLicense; public string LastToken { get{return lastToken;}private set{lastToken=value;}} public Dictionary<string,object> LastLicense { get{return lastLicense;}private set{lastLicense=value;}}
 /// <summary>
 /// clockAtStart plus the monotonic stopwatch gives a lower bound for the current time, which State
 /// uses to catch the clock being moved back while running.
 /// </summary>
 readonly JavaScriptSerializer json = new JavaScriptSerializer(); readonly Stopwatch elapsed = Stopwatch.StartNew(); long clockAtStart = UtcMs;
 /// <summary>
 /// Creates root, then loads the device key from device.dpapi or saves the newly generated 2048-bit
 /// key there, so DeviceId stays the same across runs for this Windows user.
 /// </summary>
 public Client(string folder, string endpoint, string publicXml, string syntheticMachine=null){
 machineOverride=syntheticMachine;
  root=folder;Endpoint=endpoint;PublicXml=publicXml;Directory.CreateDirectory(root);
  rsa=new RSACryptoServiceProvider(2048,new CspParameters(24/*PROV_RSA_AES*/));rsa.PersistKeyInCsp=false;
  string f=Path.Combine(root,"device.dpapi");
  if(File.Exists(f))rsa.FromXmlString(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f),null,DataProtectionScope.CurrentUser)));
  else File.WriteAllBytes(f,ProtectedData.Protect(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)),null,DataProtectionScope.CurrentUser));
 }
 /// <summary>
 /// Base64url without padding: 18 random bytes become 24 characters, and 32-byte hashes become 43.
 /// </summary>
 public static string B64(byte[] b){return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');}
 /// <summary>
 /// Restores the padding by rounding the length up to a multiple of four: 22 characters gives
 /// (22+3)/4*4 = 24, so two '=' are appended.
 /// </summary>
 public static byte[] UnB64(string s){s=s.Replace('-','+').Replace('_','/');return Convert.FromBase64String(s.PadRight(((s.Length+3)/4)*4,'='));}
 static string Hash(string s){using(SHA256 h=SHA256.Create())return B64(h.ComputeHash(Encoding.UTF8.GetBytes(s)));}
 /// <summary>
 /// A synthetic machine string is hashed as given; otherwise MachineGuid is read from the registry
 /// view matching the OS bitness, prefixed with a fixed tag and hashed, and an empty value throws.
 /// </summary>
 public string MachineHash { get { if(machineOverride!=null)return Hash(machineOverride); using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem?RegistryView.Registry64:RegistryView.Registry32))using(RegistryKey key=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){string v=Convert.ToString(key.GetValue("MachineGuid"));if(String.IsNullOrEmpty(v))throw new InvalidOperationException("Cihaz eşleştirmesi okunamadı.");return Hash("Mellavex|UzlastirmaciAsistani|"+v);}}}
 /// <summary>
 /// Hashes the public key in the same three-member shape that Call sends as publicKey, so the id
 /// depends only on the device key.
 /// </summary>
 public string DeviceId { get { var p=rsa.ExportParameters(false);return Hash(json.Serialize(new Dictionary<string,object>{{"kty","RSA"},{"n",B64(p.Modulus)},{"e",B64(p.Exponent)}}));}}
 public static long UtcMs { get { return (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;}}
 /// <summary>
 /// Fills the caller's dictionary with key, path, time, product, machine hash and nonce, signs it,
 /// posts it, and verifies any returned token before returning the raw reply.
 /// </summary>
 public async Task<Dictionary<string,object>> Call(string path, Dictionary<string,object> data){
  // Plain http is accepted only for a loopback host; every other endpoint must use https.
  var u=new Uri(Endpoint);if(u.Scheme!="https"&&!(u.IsLoopback&&u.Scheme=="http"))throw new InvalidOperationException("Güvenli HTTPS bağlantısı gerekli.");
  var p=rsa.ExportParameters(false);
  data["publicKey"]=new Dictionary<string,object>{{"kty","RSA"},{"n",B64(p.Modulus)},{"e",B64(p.Exponent)}};data["path"]=path;data["time"]=UtcMs;data["product"]="UzlastirmaciAsistani";data["machineHash"]=MachineHash;
  byte[] r=new byte[18];using(RandomNumberGenerator g=RandomNumberGenerator.Create())g.GetBytes(r);data["nonce"]=B64(r);
  // The signature covers the base64url payload text, not the raw JSON.
  string payload=B64(Encoding.UTF8.GetBytes(json.Serialize(data)));string sig=B64(rsa.SignData(Encoding.UTF8.GetBytes(payload),CryptoConfig.MapNameToOID("SHA256")));
  using(HttpClient c=new HttpClient()){
   c.Timeout=TimeSpan.FromSeconds(20);
   var res=await c.PostAsync(Endpoint.TrimEnd('/')+path,new StringContent(json.Serialize(new {payload=payload,signature=sig}),Encoding.UTF8,"application/json"));
   // On a failed status, the body is expected to be JSON with an "error" member, whose text
   // becomes the exception message.
   var o=json.Deserialize<Dictionary<string,object>>(await res.Content.ReadAsStringAsync());if(!res.IsSuccessStatusCode)throw new InvalidOperationException(Convert.ToString(o["error"]));
   // Only the recovery path expects a password-reset token; every other path's token is checked as
   // a license, which also caches it.
   if(o.ContainsKey("token")){var token=(Dictionary<string,object>)o["token"];VerifyToken(token,path=="/v1/device/recovery"?"password-reset":"license");}
   return o;
  }
 }
 /// <summary>
 /// Checks the server signature over the payload text, then requires the decoded payload to match
 /// the requested type, the product and this DeviceId, and returns that decoded payload.
 /// </summary>
 public Dictionary<string,object> VerifyToken(Dictionary<string,object> token,string type){
  string payload=Convert.ToString(token["payload"]);
  using(var key=new RSACryptoServiceProvider(new CspParameters(24))){key.PersistKeyInCsp=false;key.FromXmlString(PublicXml);if(!key.VerifyData(Encoding.UTF8.GetBytes(payload),CryptoConfig.MapNameToOID("SHA256"),UnB64(Convert.ToString(token["signature"]))))throw new InvalidOperationException("Onay imzası doğrulanamadı.");}
  var d=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(UnB64(payload)));
  if(Convert.ToString(d["type"])!=type||Convert.ToString(d["product"])!="UzlastirmaciAsistani"||Convert.ToString(d["deviceId"])!=DeviceId)throw new InvalidOperationException("Bu onay başka bir işlem veya cihaza ait.");
  // License tokens are stored whole as JSON, and the file is written only when the token did not
  // come from the cache.
  if(type=="license"){LastToken=json.Serialize(token);LastLicense=d;if(!readingCached)SaveProtected(Path.Combine(root,"license.dpapi"),LastToken);}return d;
 }
 /// <summary>
 /// Input over 12000 characters is rejected before parsing.
 /// </summary>
 public Dictionary<string,object> ApplyLicenseCode(string text){if(text==null||text.Length>12000)throw new InvalidOperationException("Onay kodu geçersiz.");return VerifyToken(json.Deserialize<Dictionary<string,object>>(text),"license");}
 public void Dispose(){rsa.Dispose();}
 /// <summary>
 /// Checks only the cached token's internal consistency: a GUID licenseId, startsAt no more than
 /// 300000 ms past serverAt, and expiresAt absent or not before startsAt. Any exception yields
 /// false.
 /// </summary>
 public bool HasVerifiedLicense(){
  try{string f=Path.Combine(root,"license.dpapi");if(!File.Exists(f))return false;readingCached=true;Dictionary<string,object> token;try{token=VerifyToken(json.Deserialize<Dictionary<string,object>>(ReadProtected(f)),"license");}finally{readingCached=false;}
   long starts=Convert.ToInt64(token["startsAt"]),server=Convert.ToInt64(token["serverAt"]);Guid licenseId;return Guid.TryParse(Convert.ToString(token["licenseId"]),out licenseId)&&starts<=server+300000&&(token["expiresAt"]==null||!(Convert.ToInt64(token["expiresAt"])<starts));
  }catch{return false;}
 }
 /// <summary>
 /// Writes to a uniquely named pending file beside the target, then replaces or moves it into
 /// place, so the target is never left half-written.
 /// </summary>
 internal static void Atomic(string path,byte[] bytes){string pending=path+"."+Guid.NewGuid().ToString("N")+".pending";File.WriteAllBytes(pending,bytes);if(File.Exists(path))File.Replace(pending,path,null);else File.Move(pending,path);}
 internal void SaveProtected(string path,string text){Atomic(path,ProtectedData.Protect(Encoding.UTF8.GetBytes(text),null,DataProtectionScope.CurrentUser));}
 internal string ReadProtected(string path){return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser));}
 /// <summary>
 /// Each failing check returns a state with a reason and CanWrite left unset. Only a license
 /// passing every check sets CanWrite.
 /// </summary>
 public LicenseState State(){
  try{
   string f=Path.Combine(root,"license.dpapi");if(!File.Exists(f))return new LicenseState{Reason="Lisans onayı bekleniyor"};
   readingCached=true;Dictionary<string,object> token;try{token=VerifyToken(json.Deserialize<Dictionary<string,object>>(ReadProtected(f)),"license");}finally{readingCached=false;}
   long nowTicks=UtcMs;long ticks=Convert.ToInt64(token["serverAt"]);
   // ticks becomes the later of the token's serverAt and the last saved clock value.
   var last=Path.Combine(root,"clock.dpapi");if(File.Exists(last))ticks=Math.Max(ticks,Int64.Parse(ReadProtected(last),System.Globalization.CultureInfo.InvariantCulture));
   // A current time more than 300000 ms behind either bound counts as the clock having been set
   // back.
   if(nowTicks+300000<ticks||nowTicks+300000<clockAtStart+elapsed.ElapsedMilliseconds)return new LicenseState{Reason="Bilgisayar tarihini kontrol ediniz"};
   var result=new LicenseState{Name=Convert.ToString(token["fullName"]),Kind=Convert.ToString(token["kind"])};
   if(Convert.ToBoolean(token["revoked"])){result.Reason="Lisans iptal edilmiş";return result;}
   if(Convert.ToInt64(token["startsAt"])>nowTicks+300000){result.Reason="Lisans henüz başlamadı";return result;}
   // Days is computed before the expiry test and clamped at 0. With 1.5 days left, Ceiling gives
   // 2.
   if(token["expiresAt"]!=null){long exp=Convert.ToInt64(token["expiresAt"]);result.Days=Math.Max(0,(int)Math.Ceiling((exp-nowTicks)/86400000.0));if(exp<=nowTicks){result.Reason="Kullanım süresi doldu";return result;}}
   // offlineUntil bounds how long the cached license is honoured before a fresh online check is
   // needed.
   if(Convert.ToInt64(token["offlineUntil"])<=nowTicks){result.Reason="İnternete bağlanıp lisansı doğrulayınız";return result;}
   // The clock file is rewritten at most once every 60000 ms per instance and never moves
   // backwards.
   if(nowTicks-lastClockSave>60000){SaveProtected(last,Math.Max(nowTicks,ticks).ToString(System.Globalization.CultureInfo.InvariantCulture));lastClockSave=nowTicks;}
   result.CanWrite=true;result.Reason=result.Days==null?"Süresiz":result.Days+" gün kaldı";return result;
  }catch{return new LicenseState{Reason="Lisans doğrulanamadı"};}
 }
 /// <summary>
 /// Returns a verified password-reset grant without consuming it. The caller must call
 /// MarkRecoveryUsed once the grant has been acted on.
 /// </summary>
 public Dictionary<string,object> LoadRecoveryCode(string text){
  var wrapper=json.Deserialize<Dictionary<string,object>>(text);var token=VerifyToken(wrapper,"password-reset");long now=UtcMs;
  // Rejects a grant that has expired or whose serverAt is more than 300000 ms ahead of local time.
  if(Convert.ToInt64(token["expiresAt"])<=now||Convert.ToInt64(token["serverAt"])>now+300000)throw new InvalidOperationException("Kurtarma onayının süresi dolmuş.");
  string id=Convert.ToString(token["recoveryId"]);Guid parsed;if(!Guid.TryParse(id,out parsed))throw new InvalidOperationException("Kurtarma izni geçersiz.");
  if(File.Exists(Path.Combine(root,"used-"+id+".dpapi")))throw new InvalidOperationException("Kurtarma izni daha önce kullanılmış.");return token;
 }
 /// <summary>
 /// The GUID check keeps the id to GUID text before it becomes part of the marker file name.
 /// </summary>
 public void MarkRecoveryUsed(Dictionary<string,object> grant){string id=Convert.ToString(grant["recoveryId"]);Guid parsed;if(!Guid.TryParse(id,out parsed))throw new InvalidOperationException();SaveProtected(Path.Combine(root,"used-"+id+".dpapi"),UtcMs.ToString());}
 /// <summary>
 /// Verifies a signed release manifest and reports whether a newer published build exists. Download
 /// details are filled only in that case.
 /// </summary>
 public ReleaseInfo ValidateRelease(string text,Version current){
  if(text==null||text.Length>24000)throw new InvalidOperationException("Sürüm bilgisi geçersiz.");
  var wrapper=json.Deserialize<Dictionary<string,object>>(text);string payload=Convert.ToString(wrapper["payload"]);string signature=Convert.ToString(wrapper["signature"]);
  using(var key=new RSACryptoServiceProvider(new CspParameters(24))){key.PersistKeyInCsp=false;key.FromXmlString(PublicXml);
   if(!key.VerifyData(Encoding.UTF8.GetBytes(payload),CryptoConfig.MapNameToOID("SHA256"),UnB64(signature)))throw new InvalidOperationException("Sürüm imzası doğrulanamadı.");
  }
  var token=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(UnB64(payload)));
  if(Convert.ToString(token["type"])!="release"||Convert.ToString(token["product"])!="UzlastirmaciAsistani")throw new InvalidOperationException("Sürüm ürünü uyuşmuyor.");
  // issuedAt must fall between seven days (604800000 ms) ago and 300000 ms ahead.
  long issued=Convert.ToInt64(token["issuedAt"]);if(issued>UtcMs+300000||issued<UtcMs-604800000)throw new InvalidOperationException("Sürüm bilgisinin süresi dolmuş.");
  var latest=new Version(Convert.ToString(token["version"]));var result=new ReleaseInfo{Version=latest.ToString(),Available=false,Published=Convert.ToBoolean(token["ready"])};
  if(!result.Published||latest<=current)return result;
  Uri downloadUri;string hash;long bytes;
  // The URL must be absolute https on one fixed host at port 443, with no user info and a path
  // under /downloads/ ending in .exe.
  if(!Uri.TryCreate(Convert.ToString(token["url"]),UriKind.Absolute,out downloadUri)||downloadUri.Scheme!="https"||downloadUri.Host!="updates.example"||downloadUri.Port!=443||downloadUri.UserInfo.Length!=0||!downloadUri.AbsolutePath.StartsWith("/downloads/",StringComparison.Ordinal)||!downloadUri.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Güncelleme adresi güvenli değil.");
  hash=Convert.ToString(token["sha256"]);if(!System.Text.RegularExpressions.Regex.IsMatch(hash,"^[a-fA-F0-9]{64}$"))throw new InvalidOperationException("Dosya özeti eksik.");
  // Size must be positive and at most 26214400 bytes.
  bytes=Convert.ToInt64(token["bytes"]);if(bytes<=0||bytes>26214400)throw new InvalidOperationException("Dosya boyutu geçersiz.");
  result.Available=true;result.Url=downloadUri.AbsoluteUri;result.Sha256=hash;result.Bytes=bytes;return result;
 }
 public async Task<ReleaseInfo> CheckUpdate(Version current){
  // The 24000-byte buffer cap matches the length limit in ValidateRelease, and a larger response
  // makes the read throw.
  using(HttpClient client=new HttpClient()){client.Timeout=TimeSpan.FromSeconds(10);client.MaxResponseContentBufferSize=24000;var response=await client.GetAsync(Endpoint.TrimEnd('/')+"/v1/releases/UzlastirmaciAsistani");response.EnsureSuccessStatusCode();return ValidateRelease(await response.Content.ReadAsStringAsync(),current);}
 }
}}
