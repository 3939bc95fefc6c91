/*
 * Replaces standard message boxes with a branded modal dialog. Every public Show variant ends in
 * ShowOwned. ShowOwned picks a live, visible owner form, moves to that owner's thread when needed
 * and shows the form built by Create. The legacy overloads take a first argument and ignore it,
 * always leaving the owner choice to ShowOwned. Create sets the header colour from the icon and
 * the message text. It maps the MessageBoxButtons value to Turkish-labelled buttons and registers
 * the form with WindowPolicy.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace Mellavex.Desktop {
 public static class UiNotice {
  /// <summary>
  /// Uses the default information title, a single OK button and the information icon.
  /// </summary>
  public static DialogResult ShowText(object ignored, string message) { return ShowLegacy(null, message, "Bilgilendirme", MessageBoxButtons.OK, MessageBoxIcon.Information); }
  public static DialogResult ShowCaption(object ignored, string message, string caption) { return ShowLegacy(null, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information); }
  public static DialogResult Show(IWin32Window owner, string message, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information) { return ShowOwned(owner, message, caption, buttons, icon); }
  public static DialogResult ShowLegacy(object ignored, string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) { return ShowOwned(null, message, caption, buttons, icon); }
  static DialogResult ShowOwned(IWin32Window requestedOwner, string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
   // Owner fallback order: the requested Form unless it is disposed or hidden, then the active
   // form, then the last visible open form. When none of these is found, the dialog shows without
   // an owner.
   var owner=requestedOwner as Form;
   if (owner==null || owner.IsDisposed) owner=Form.ActiveForm;
   if (owner==null || owner.IsDisposed || !owner.Visible) owner=Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && !form.IsDisposed);
   // The dialog must be created on the owner's UI thread, so the call reruns there through Invoke
   // and passes back its result.
   if (owner!=null && owner.InvokeRequired) return (DialogResult)owner.Invoke(new Func<DialogResult>(() => ShowOwned(owner, message, caption, buttons, icon)));
   using (var form=Create(message, caption, buttons, icon)) { form.Owner=null; return owner==null ? form.ShowDialog() : form.ShowDialog(owner); }
  }
  public static Form Create(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
   // Error and Warning icons get the danger colour and the others get the information colour. A
   // message containing the success word overrides both.
   var accent = icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Warning ? CorporateUi.Danger : CorporateUi.Information;
   if (message.IndexOf("başarı", StringComparison.OrdinalIgnoreCase) >= 0) accent = CorporateUi.Success;
   // A message containing the under-18 phrase is replaced by a fixed, longer explanation.
   if (message.IndexOf("18 yaşından küçük", StringComparison.OrdinalIgnoreCase) >= 0) message = "Girilen doğum tarihine göre taraf 18 yaşından küçüktür. Doğum tarihi ve temsil bilgilerini kontrol ediniz. İşleme devam etmeden önce ilgili mevzuat hükümlerini ayrıca değerlendiriniz.";
   var form = new Form {Text=Brand.ProductName, ClientSize=new Size(560,290), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, BackColor=CorporateUi.Background};
   var head = new Label {Text=string.IsNullOrWhiteSpace(caption)?"Bilgilendirme":caption, Dock=DockStyle.Top, Height=52, Padding=new Padding(18,0,12,0), BackColor=accent, ForeColor=Color.White, Font=new Font("Segoe UI",13,FontStyle.Bold), TextAlign=ContentAlignment.MiddleLeft};
   var text = new TextBox {Text=message, Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, BorderStyle=BorderStyle.None, ScrollBars=ScrollBars.Vertical, BackColor=CorporateUi.Background, ForeColor=CorporateUi.Ink, Font=new Font("Segoe UI",11)};
   var body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(20)}; body.Controls.Add(text);
   var actions = new FlowLayoutPanel {Dock=DockStyle.Bottom, Height=56, FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(12,10,12,8)};
   // Results are listed in reverse reading order because the bar flows right to left. For YesNo,
   // No is added first and sits rightmost. Any other value falls back to a single OK.
   var results = buttons==MessageBoxButtons.OK ? new[]{DialogResult.OK} : buttons==MessageBoxButtons.OKCancel ? new[]{DialogResult.Cancel, DialogResult.OK} : buttons==MessageBoxButtons.YesNo ? new[]{DialogResult.No, DialogResult.Yes} : buttons==MessageBoxButtons.YesNoCancel ? new[]{DialogResult.Cancel, DialogResult.No, DialogResult.Yes} : buttons==MessageBoxButtons.RetryCancel ? new[]{DialogResult.Cancel, DialogResult.Retry} : buttons==MessageBoxButtons.AbortRetryIgnore ? new[]{DialogResult.Ignore, DialogResult.Retry, DialogResult.Abort} : new[]{DialogResult.OK};
   foreach (var result in results) {
    var button = new Button {Text=Label(result), DialogResult=result, Width=100, Height=34, FlatStyle=FlatStyle.Flat, BackColor=result==DialogResult.Yes || result==DialogResult.OK ? Brand.Primary : Color.White, ForeColor=result==DialogResult.Yes || result==DialogResult.OK ? Color.White : CorporateUi.Ink};
    actions.Controls.Add(button);
    // When several buttons match, the last one wins. YesNoCancel sets Cancel and then No, so
    // Escape returns No. AbortRetryIgnore sets no cancel button.
    if (result==DialogResult.Cancel || result==DialogResult.No || results.Length==1) form.CancelButton=button;
   }
   // The Fill body is added first, so the header and the button bar take their edges before the
   // body fills the rest.
   form.Controls.Add(body); form.Controls.Add(head); form.Controls.Add(actions);
   // The accept button is the first one added, which is the rightmost.
   form.AcceptButton=actions.Controls.OfType<Button>().First();
   WindowPolicy.Attach(form); return form;
  }
  /// <summary>
  /// Any result not listed, including OK, gets the default label.
  /// </summary>
  static string Label(DialogResult result) { switch (result){case DialogResult.Yes:return "Evet"; case DialogResult.No:return "Hayır"; case DialogResult.Cancel:return "İptal"; case DialogResult.Retry:return "Yeniden dene"; case DialogResult.Ignore:return "Yoksay"; case DialogResult.Abort:return "Durdur"; default:return "Tamam";} }
 }
}
