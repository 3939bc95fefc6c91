/*
 * Shows a modal action dialog for an existing document and carries out its open, reveal, edit,
 * update and save-as operations, and also builds settlement offer documents. OpenLegacy and
 * ShowExisting lead to Create, whose button closures share one lazily created working copy and the
 * per-path archive folders in ArchiveSuggestions. PrepareOffer either reuses the archived offer or
 * generates a new one in a temp folder, recording where it belongs so a later save can target the
 * archive. Every write to a real document goes through AtomicCopy, which stages a pending file and
 * keeps the replaced file as a timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Mellavex.Desktop {
public static class DocumentActions {
    /// <summary>
    /// Maps a generated offer path to its archive folder; entries are added only by PrepareOffer
    /// and are read by the save actions in Create. The keys are compared case-insensitively, like
    /// Windows paths.
    /// </summary>
    private static readonly Dictionary<string,string> ArchiveSuggestions=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Existing .docx, .pdf and .udf files get the action dialog and no process is returned; http
    /// and https addresses return null without starting anything, and every other path goes
    /// straight to the shell.
    /// </summary>
    public static Process OpenLegacy(object ignored,string path){string extension=Path.GetExtension(path).ToLowerInvariant();if((extension==".docx"||extension==".pdf"||extension==".udf")&&File.Exists(path)){ShowExisting(path);return null;}if(path.StartsWith("http:",StringComparison.OrdinalIgnoreCase)||path.StartsWith("https:",StringComparison.OrdinalIgnoreCase))return null;return Process.Start(path);}
    /// <summary>
    /// Marshals work onto the thread of the open form whose type is named islistesi; if that form
    /// is missing or already on the calling thread, the action runs right away.
    /// </summary>
    private static void OnUi(Action action){Form form=Application.OpenForms.Cast<Form>().FirstOrDefault(item=>item.GetType().Name=="islistesi");if(form!=null&&form.InvokeRequired)form.Invoke(action);else action();}
    /// <summary>
    /// The dialog is shown modally and disposed when it closes, which also disposes its save menu.
    /// </summary>
    public static void ShowExisting(string path){RuntimeHost.TrackDocument(path);OnUi(()=>{using(Form form=Create(path))form.ShowDialog();});}
    public static Form Create(string source){
        // editable holds the lazily created working copy; all button closures capture it, so Edit,
        // Update and the format buttons share one copy for each dialog.
        string original=Path.GetFullPath(source);string editable=null;
        Form dialog=new Form{Text="Belge İşlemleri",ClientSize=new Size(560,465),StartPosition=FormStartPosition.CenterParent,BackColor=CorporateUi.Background,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false};
        FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
        panel.Controls.Add(new Label{Text=Path.GetFileName(source)+"\n"+Path.GetDirectoryName(original)+"\nDüzenle işlemi ayrı çalışma kopyasını açar.",Width=500,Height=78,ForeColor=CorporateUi.Ink,Font=new Font("Segoe UI",10F)});
        Add(panel,"Belgeyi Aç",()=>OpenDocument(original));
        Add(panel,"Klasörde Göster",()=>Process.Start(new ProcessStartInfo("explorer.exe",FolderArguments(original)){UseShellExecute=true}));
        // Only .docx originals enable the save menu, editing and updating; other types enable just
        // the format button that matches their own extension.
        bool word=String.Equals(Path.GetExtension(original),".docx",StringComparison.OrdinalIgnoreCase);
        // The action is empty because this button only opens the context menu wired below.
        Button saveMenu=Add(panel,"Kaydet / Farklı Kaydet",()=>{});
        ContextMenuStrip saving=new ContextMenuStrip();
        // Without an archive suggestion the target is the original itself, and AtomicCopy then
        // returns without copying. With one, the original goes to the archive folder under the
        // same file name, and the user confirms first if a file is already there.
        saving.Items.Add("Kaydet",null,delegate{try{string destination;string target=ArchiveSuggestions.TryGetValue(original,out destination)?Path.Combine(destination,Path.GetFileName(original)):original;if(!String.Equals(original,target,StringComparison.OrdinalIgnoreCase)&&File.Exists(target)&&UiNotice.Show(dialog,"Mevcut belge önce yedeklenerek güncellensin mi?","Kaydet",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;AtomicCopy(original,target);UiNotice.Show(dialog,"Belge kaydedildi.","Kaydet",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception ex){UiNotice.Show(dialog,ex.Message,"Kaydetme hatası",MessageBoxButtons.OK,MessageBoxIcon.Error);}});
        // Exports the original, not the working copy, after DocumentExportService confirms the
        // chosen format.
        saving.Items.Add("Farklı Kaydet",null,delegate{using(SaveFileDialog targetDialog=new SaveFileDialog{FileName=Path.GetFileName(original),InitialDirectory=Path.GetDirectoryName(original),Filter="Word belgesi|*.docx|UYAP belgesi|*.udf|PDF belgesi|*.pdf",AddExtension=true,OverwritePrompt=true})if(targetDialog.ShowDialog(dialog)==DialogResult.OK)try{if(DocumentExportService.ConfirmFormat(dialog,original,targetDialog.FileName))DocumentExportService.Export(original,targetDialog.FileName);}catch(Exception ex){UiNotice.Show(dialog,ex.Message,"Farklı Kaydet",MessageBoxButtons.OK,MessageBoxIcon.Error);}});
        // The menu opens just below the button; it is not a child control, so it is disposed when
        // the dialog is.
        saveMenu.Click+=(sender,arguments)=>saving.Show(saveMenu,new Point(0,saveMenu.Height));saveMenu.Enabled=word;dialog.Disposed+=delegate{saving.Dispose();};
        // The working copy is created on the first click only, so later clicks reopen the same
        // copy and keep earlier edits.
        Button edit=Add(panel,"Düzenle (ayrı kopya)",()=>{if(editable==null)editable=WorkingCopy(original,"edit");Process.Start(editable);});edit.Enabled=word;
        // Copies the edited working copy over the original; AtomicCopy keeps the replaced original
        // as a .previous backup.
        Button apply=Add(panel,"Güncelle (düzenlenen kopyayı asıl belgeye aktar)",()=>{if(editable==null){UiNotice.ShowLegacy(null,"Önce Düzenle seçeneğiyle çalışma kopyasını açıp kaydediniz. Ardından belgeyi editörde kapatınız.","Güncelleme",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}if(UiNotice.ShowLegacy(null,"Düzenlenmiş kopya asıl belgenin yerine kaydedilecek. Önceki sürüm yedeklenecek. Devam edilsin mi?","Belgeyi güncelle",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;AtomicCopy(editable,original);UiNotice.ShowLegacy(null,"Belge başarıyla güncellendi.","Güncelleme",MessageBoxButtons.OK,MessageBoxIcon.Information);});apply.Enabled=word;
        // The starting folder is the archive suggestion, else the original's own folder when it
        // lies under ArchivePaths.Root, else the root itself. Word documents are exported from the
        // working copy if it exists, else from the original; other types are copied byte for byte,
        // which suits them because only their own extension's button is enabled.
        foreach(string format in new[]{".docx",".udf",".pdf"}){string formatName=format==".docx"?"Word":format==".udf"?"UDF":"PDF";Button button=Add(panel,formatName+" Olarak Kaydet",()=>{string initial;if(!ArchiveSuggestions.TryGetValue(original,out initial))initial=original.StartsWith(ArchivePaths.Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)?Path.GetDirectoryName(original):ArchivePaths.Root;using(SaveFileDialog saveAs=new SaveFileDialog{Title="Farklı kaydet",Filter="Belge (*"+format+")|*"+format,DefaultExt=format.Substring(1),AddExtension=true,FileName=Path.GetFileNameWithoutExtension(original),InitialDirectory=initial,OverwritePrompt=true}){if(saveAs.ShowDialog(dialog)!=DialogResult.OK)return;string origin=(editable!=null&&File.Exists(editable))?editable:original;if(word){if(!DocumentExportService.ConfirmFormat(dialog,origin,saveAs.FileName))return;DocumentExportService.Export(origin,saveAs.FileName);}else AtomicCopy(original,saveAs.FileName);UiNotice.ShowLegacy(null,"Belge başarıyla kaydedildi.","Farklı kaydet",MessageBoxButtons.OK,MessageBoxIcon.Information);}});button.Enabled=word||String.Equals(format,Path.GetExtension(original).ToLowerInvariant(),StringComparison.OrdinalIgnoreCase);}
        dialog.Controls.Add(panel);WindowPolicy.Attach(dialog);return dialog;
    }
    /// <summary>
    /// Builds an explorer argument that selects the file, such as /select,"C:\docs\a.docx", and
    /// throws if the file is missing so explorer is not sent to a wrong place.
    /// </summary>
    public static string FolderArguments(string source){string full=Path.GetFullPath(source);if(!File.Exists(full))throw new FileNotFoundException("Seçili belge bulunamadı.",full);return "/select,\""+full+"\"";}
    /// <summary>
    /// Shell execution opens the file in whatever application the system associates with its
    /// extension.
    /// </summary>
    public static Process OpenDocument(string source){if(!File.Exists(source))throw new FileNotFoundException("Seçili belge bulunamadı.",source);return Process.Start(new ProcessStartInfo(Path.GetFullPath(source)){UseShellExecute=true});}
    /// <summary>
    /// Every action is wrapped so a failure is logged and reported with its innermost message; the
    /// button is returned so callers can set Enabled.
    /// </summary>
    private static Button Add(FlowLayoutPanel parent,string text,Action action){Button button=new Button{Text=text,Width=500,Height=38,Margin=new Padding(0,3,0,3)};CorporateUi.Style(button);button.Click+=delegate{try{action();}catch(Exception exception){RuntimeHost.RecordError(exception);UiNotice.ShowLegacy(null,"Belge işlemi tamamlanamadı. Asıl belge korunmuştur.\n"+exception.GetBaseException().Message,"Belge işlemi",MessageBoxButtons.OK,MessageBoxIcon.Error);}};parent.Controls.Add(button);return button;}
    /// <summary>
    /// Each copy gets a fresh folder named purpose plus a 32-digit hex GUID under Root\temp, so the
    /// file keeps its original name and never collides with an earlier copy.
    /// </summary>
    public static string WorkingCopy(string source,string purpose){string directory=Path.Combine(RuntimeHost.Root,"temp",purpose+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);string destination=Path.Combine(directory,Path.GetFileName(source));File.Copy(source,destination);return destination;}
    /// <summary>
    /// Same source and target return at once. The pending file sits next to the target, so the
    /// final Replace or Move stays on one volume; a present target is swapped out and kept as
    /// target.&lt;UTC timestamp&gt;.previous. The finally block removes the pending file if the
    /// swap failed.
    /// </summary>
    public static void AtomicCopy(string source,string target){target=Path.GetFullPath(target);if(String.Equals(Path.GetFullPath(source),target,StringComparison.OrdinalIgnoreCase))return;Directory.CreateDirectory(Path.GetDirectoryName(target));string pending=target+"."+Guid.NewGuid().ToString("N")+".pending";try{File.Copy(source,pending);if(File.Exists(target))File.Replace(pending,target,target+"."+DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff")+".previous");else File.Move(pending,target);}finally{if(File.Exists(pending))File.Delete(pending);}}
    /// <summary>
    /// A nonzero status from TemplateRuntime is passed through. Only .docx output whose source is
    /// inside Root\temp and whose target is outside it is finalized, returning 1; other cases
    /// return 0, and a declined overwrite or any exception returns -1. The trailing separator stops
    /// a folder like temp2 from passing the prefix check.
    /// </summary>
    public static int CopyGenerated(string source,string directory,string fileName){int status=TemplateRuntime.CopyForGeneration(source,directory,fileName);if(status!=0)return status;if(!String.Equals(Path.GetExtension(fileName),".docx",StringComparison.OrdinalIgnoreCase))return 0;string working=Path.GetFullPath(Path.Combine(RuntimeHost.Root,"temp"))+Path.DirectorySeparatorChar;string src=Path.GetFullPath(source);string target=Path.GetFullPath(Path.Combine(directory,fileName));if(!src.StartsWith(working,StringComparison.OrdinalIgnoreCase)||target.StartsWith(working,StringComparison.OrdinalIgnoreCase)||!String.Equals(Path.GetExtension(target),".docx",StringComparison.OrdinalIgnoreCase))return 0;try{if(File.Exists(target)&&UiNotice.ShowLegacy(null,"Bu belge zaten var. Yeniden oluşturmak mevcut düzenlemeleri değiştirebilir. Önceki sürüm yedeklenerek güncellensin mi?","Mevcut belge",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return -1;DocumentResults.Apply(src);AtomicCopy(src,target);RuntimeHost.NoteSaved(src,directory,fileName);return 1;}catch(Exception exception){RuntimeHost.RecordError(exception);return -1;}}
    public static void ShowOffer(Form form){OnUi(()=>{try{ShowExisting(PrepareOffer());}catch(Exception ex){RuntimeHost.RecordError(ex);UiNotice.ShowLegacy(null,ex.GetBaseException().Message,"Belge işlemi",MessageBoxButtons.OK,MessageBoxIcon.Error);}});}
    /// <summary>
    /// Opens a read-only duplicate of the prepared offer, so viewing never touches the archived or
    /// generated file itself.
    /// </summary>
    public static void PreviewOffer(Form form){OnUi(()=>{try{string path=WorkingCopy(PrepareOffer(),"offer-view");File.SetAttributes(path,File.GetAttributes(path)|FileAttributes.ReadOnly);Process.Start(path);}catch(Exception ex){RuntimeHost.RecordError(ex);UiNotice.ShowLegacy(null,ex.GetBaseException().Message,"Belge görüntüleme",MessageBoxButtons.OK,MessageBoxIcon.Error);}});}
    /// <summary>
    /// An archived offer is returned as it is unless its legal text is outdated and the user agrees
    /// to regenerate. Otherwise a new offer is built in a unique temp folder from the stored offer
    /// text; an empty result or DBNull becomes an empty string, and settings that are not numeric
    /// make int.Parse throw.
    /// </summary>
    public static string PrepareOffer(){string caseId=Convert.ToString(RuntimeHost.Settings["kullanici_sabit_dosya"]);string partyId=Convert.ToString(RuntimeHost.Settings["kullanici_utf_taraf_id"]);object helper=Activator.CreateInstance(RuntimeHost.Engine.GetType("UzlastirmaPro.GenelFonksiyonlar"),Application.OpenForms.Cast<Form>().FirstOrDefault(window=>window.GetType().Name=="islistesi"));string archived=Convert.ToString(Call(helper,"DosyaYoluOlustur",Call(helper,"DosyaNoGetir",caseId)));if(archived=="hata")throw new IOException("Dosya arşiv yolu oluşturulamadı.");string fileName=Convert.ToString(Call(helper,"DosyaIsmi","UTeklifFormu-"+Call(helper,"EscapeString",Call(helper,"DosyaNoGetir",caseId))+"-"+Call(helper,"EscapeString",Call(helper,"TarafAdGetir",partyId))+".docx"));string final=Path.Combine(archived,fileName);if(File.Exists(final)){TemplateRuntime.Trace(final,final,"existing-archived-offer");if(!TemplateRuntime.HasOutdatedLegalText(final))return final;if(UiNotice.Show(null,"Arşivdeki teklif belgesi eski hukuki açıklamalar içeriyor. Güncel şablonla ayrı bir belge oluşturulsun mu? Arşivdeki asıl belgeye dokunulmayacak. Hayır seçeneği yalnızca tarihî belgeyi açar.","Arşiv belgesi güncelliği",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return final;}LicensePolicy.DemandWrite();string directory=Path.Combine(RuntimeHost.Root,"temp","offer-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);string text="";using(OleDbConnection connection=RuntimeHost.OpenDatabase()){using(OleDbCommand command=new OleDbCommand("SELECT TOP 1 utf_teklif FROM uzlasma_teklif_formu WHERE utf_dosya_id=? AND utf_taraf_id=?",connection)){command.Parameters.Add("case",OleDbType.Integer).Value=int.Parse(caseId);command.Parameters.Add("party",OleDbType.Integer).Value=int.Parse(partyId);text=Convert.ToString(command.ExecuteScalar());}}
        if(!(bool)Call(helper,"UTFOlustur",caseId,partyId,directory,fileName,text,"word","",true,false,""))throw new IOException("Teklif belgesi oluşturulamadı.");
        // Single throws unless the new folder holds exactly one .docx, so an unexpected generator
        // result fails instead of picking a file.
        string generated=Directory.GetFiles(directory,"*.docx").Single();
        OfferLayout.TwoPages(generated,Path.Combine(directory,"offer-layout.pdf"));
        // Records the archive folder so Kaydet and the format buttons in Create offer the archive
        // as the destination.
        ArchiveSuggestions[generated]=archived;return generated;}
        /// <summary>
        /// Finds the first instance method, public or not, that has the given name and argument
        /// count; argument types are not checked. Exceptions from the call arrive wrapped by
        /// reflection, which is why callers report GetBaseException().
        /// </summary>
        private static object Call(object target,string name,params object[] arguments){MethodInfo method=target.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).First(item=>item.Name==name&&item.GetParameters().Length==arguments.Length);return method.Invoke(target,arguments);}
}
}
