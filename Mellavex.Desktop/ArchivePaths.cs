/*
 * Resolves where archive documents are stored and lets the user move that location. Root reads the
 * chosen folder from an XML settings file under RuntimeHost.Root, and falls back to an "Arsiv"
 * folder there when that file is absent. CaseDirectory makes sure a location has been chosen,
 * prompting through Choose if needed, then creates a per-year case folder. Choose shows a folder
 * dialog, can ask whether to transfer existing files, and hands off to Configure. Configure
 * validates the target, copies and hash-checks files, and only then rewrites the settings file, so
 * Root changes only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
namespace Mellavex.Desktop {
 public static class ArchivePaths {
  static string Config{get{return Path.Combine(RuntimeHost.Root,"settings","archive-location.xml");}}
  /// <summary>
  /// Re-reads the XML on every access, with DTDs prohibited and no resolver. GetFullPath normalizes
  /// the stored value.
  /// </summary>
  public static string Root{get{if(!File.Exists(Config))return Path.Combine(RuntimeHost.Root,"Arsiv");using(var reader=XmlReader.Create(Config,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null})){return Path.GetFullPath(XDocument.Load(reader).Root.Value);}}}
  /// <summary>
  /// Invalid file-name characters become '_', then surrounding whitespace and trailing dots are
  /// removed, so "A/B. " becomes "A_B". Null counts as empty, and an empty, "." or ".." result
  /// throws.
  /// </summary>
  public static string SafeName(string name){var value=new string((name??"").Select(character=>Path.GetInvalidFileNameChars().Contains(character)?'_':character).ToArray()).Trim().TrimEnd('.');if(string.IsNullOrEmpty(value)||value=="."||value=="..")throw new IOException("Geçerli bir dosya veya klasör adı belirtiniz.");return value;}
  public static string CaseDirectory(string number,string child){
    // The dialog owner is the open form whose type is named islistesi, or null if there is none.
    // Declining to choose aborts the save.
    if(!EnsureChosen(Application.OpenForms.Cast<Form>().FirstOrDefault(form=>form.GetType().Name=="islistesi")))throw new OperationCanceledException("Arşiv konumu seçilmedi; belge kaydedilmedi.");
    // The layout is Root, then the current year, then the sanitized number, plus an optional
    // sanitized child folder.
    var path=Path.Combine(Root,DateTime.Today.Year.ToString(),SafeName(number));if(!string.IsNullOrWhiteSpace(child))path=Path.Combine(path,SafeName(child));Directory.CreateDirectory(path);return path;}
  public static bool EnsureChosen(IWin32Window owner){return File.Exists(Config)||Choose(owner);}
  public static bool Choose(IWin32Window owner){
    // For a Control owner called off its UI thread, this re-runs on that thread through Invoke and
    // returns that result.
    var control=owner as Control;if(control!=null&&control.InvokeRequired)return (bool)control.Invoke(new Func<bool>(()=>Choose(owner)));
    using(var dialog=new FolderBrowserDialog{Description="Arşiv belgelerinin saklanacağı klasörü seçiniz. Seçiminiz siz değiştirene kadar korunur.",SelectedPath=Directory.Exists(Root)?Root:Environment.GetFolderPath(Environment.SpecialFolder.Personal)}){
      if(dialog.ShowDialog(owner)!=DialogResult.OK)return false;
      bool transfer=false;
      var selectedPath=Path.GetFullPath(dialog.SelectedPath).TrimEnd('\\');
      // Asks about a transfer only when the new folder differs from the current root and that root
      // holds at least one file in any subfolder.
      if(!string.Equals(selectedPath,Root.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)&&Directory.Exists(Root)&&Directory.EnumerateFiles(Root,"*",SearchOption.AllDirectories).Any()){
        var answer=UiNotice.Show(owner,"Tüm arşivi seçtiğiniz klasöre taşımak ister misiniz?\n\nEvet: dosyalar doğrulanarak aktarılır; eski konum geri dönüş kopyası olarak korunur.\nHayır: eski arşiv yerinde kalır, yeni belgeler yeni konuma kaydedilir.","Arşiv konumu",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
        // Cancel changes nothing. No leaves transfer false, so only the settings file is
        // repointed.
        if(answer==DialogResult.Cancel)return false;transfer=answer==DialogResult.Yes;
      }
      // Any exception from Configure is shown to the user and reported as false.
      try{Configure(dialog.SelectedPath,transfer);return true;}catch(Exception error){UiNotice.Show(owner,"Arşiv konumu değiştirilemedi. Önceki arşiv korunmuştur.\n"+error.Message,"Arşiv ayarları",MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}}}
  public static void Configure(string destination,bool transfer){
    var sourceRoot=Path.GetFullPath(Root).TrimEnd('\\');var target=Path.GetFullPath(destination).TrimEnd('\\');
    // Rejects a bare drive root such as D:\.
    if(target.Equals(Path.GetPathRoot(Path.GetFullPath(destination)).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new IOException("Diskin kökü yerine ayrı bir arşiv klasörü seçiniz.");
    var programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\');
    var w6432=Environment.GetEnvironmentVariable("ProgramW6432")??programFiles;
    // Blocks a fixed folder on C: and both Program Files folders, including their subfolders.
    // ProgramW6432 falls back to the ProgramFiles path when unset.
    if(target.Equals(@"C:\UzlastirmaPro",StringComparison.OrdinalIgnoreCase)||target.StartsWith(@"C:\UzlastirmaPro\",StringComparison.OrdinalIgnoreCase)||target.StartsWith(programFiles+"\\",StringComparison.OrdinalIgnoreCase)||target.Equals(programFiles,StringComparison.OrdinalIgnoreCase)||target.StartsWith(w6432+"\\",StringComparison.OrdinalIgnoreCase)||
       target.Equals(w6432,StringComparison.OrdinalIgnoreCase))throw new IOException("Orijinal uygulama ve Program Files klasörleri arşiv olarak kullanılamaz.");
    bool sameAsCurrent=target.Equals(sourceRoot,StringComparison.OrdinalIgnoreCase);
    // Nested locations are refused in either direction. A target inside the source would be
    // enumerated along with its own copies.
    if(!sameAsCurrent&&(target.StartsWith(sourceRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||sourceRoot.StartsWith(target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("Arşivin alt veya üst klasörü aktarım hedefi olamaz.");
    // Checks each existing folder from the target up to the drive root for reparse points. "probe"
    // only makes the target the first folder checked.
    if(HasReparseParent(Path.Combine(target,"probe"),Path.GetPathRoot(target)))throw new IOException("Bağlantı/junction içeren arşiv hedefi güvenli aktarım için kullanılamaz.");
    // Creates and deletes a uniquely named one-byte file, so an unwritable target fails before any
    // copying.
    Directory.CreateDirectory(target);var probe=Path.Combine(target,".mellavex-write-"+Guid.NewGuid().ToString("N"));using(var stream=new FileStream(probe,FileMode.CreateNew)){stream.WriteByte(0);}File.Delete(probe);
    var sources=transfer&&!sameAsCurrent&&Directory.Exists(sourceRoot)?SafeFiles(sourceRoot).ToArray():new string[0];
    // This first pass changes nothing. It stops on any linked path, or on an existing destination
    // file whose SHA-256 differs. The relative path is cut after sourceRoot and its separator.
    foreach(var source in sources){if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0||HasReparseParent(source,sourceRoot))throw new IOException("Arşivde bağlantı içeren yol var; güvenli aktarım durduruldu.");var destinationFile=Path.Combine(target,source.Substring(sourceRoot.Length+1));if(File.Exists(destinationFile)&&Hash(source)!=Hash(destinationFile))throw new IOException("Hedefte farklı içerikli aynı adlı dosya var. Boş bir arşiv klasörü seçiniz.");}
    foreach(var source in sources){var destinationFile=Path.Combine(target,source.Substring(sourceRoot.Length+1));
      // Identical existing files are not copied, but every file is still rehashed against its
      // source.
      if(!File.Exists(destinationFile))DocumentActions.AtomicCopy(source,destinationFile);
      if(Hash(source)!=Hash(destinationFile))throw new IOException("Arşiv kopyası doğrulanamadı; konum değiştirilmedi.");}
   // The settings file is written only after all copies verify, and source files are left in
   // place.
   Directory.CreateDirectory(Path.GetDirectoryName(Config));var temporary=Config+"."+Guid.NewGuid().ToString("N")+".pending";
    try{
      new XDocument(new XElement("archive",target)).Save(temporary);
      // Replace keeps the old settings as ".previous". The finally removes a leftover pending file
      // if saving or swapping failed.
      if(File.Exists(Config))File.Replace(temporary,Config,Config+".previous");else File.Move(temporary,Config);
    }finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// Walks upward from the parent folder while its path is at least as long as root, so root itself
  /// is also checked.
  /// </summary>
  static bool HasReparseParent(string path,string root){for(var info=new FileInfo(path).Directory;info!=null&&info.FullName.Length>=root.Length;info=info.Parent)if(info.Exists&&(info.Attributes&FileAttributes.ReparsePoint)!=0)return true;return false;}
  /// <summary>
  /// Base64 SHA-256 of the file contents, used only for equality checks.
  /// </summary>
  static string Hash(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return Convert.ToBase64String(sha.ComputeHash(stream));}
  static IEnumerable<string> SafeFiles(string directory)
  {
      // Enumeration is lazy, so this throws during the caller's ToArray. Each directory's own
      // files come before depth-first recursion into its subfolders.
      if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
          throw new IOException("Arşivde bağlantı/junction bulundu; aktarım durduruldu.");
      foreach (string file in Directory.GetFiles(directory)) {
          yield return file;
      }
      foreach (string child in Directory.GetDirectories(directory)) {
          foreach (string file in SafeFiles(child)) {
              yield return file;
          }
      }
  }
 }
}
