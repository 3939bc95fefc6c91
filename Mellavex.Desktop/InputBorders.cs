/*
 * Paints one-pixel frames around input controls from their parent's Paint event instead of from
 * the inputs' own borders. Attach walks a control tree, hooks each control once, styles the inputs
 * it finds and repaints the parent whenever an input gains or loses focus or moves. SetError
 * records error state in a shared set that PaintBorders reads when it picks each frame's colour.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Mellavex.Desktop {
 /// <summary>
 /// Frames are painted by the parent, one pixel outside each input. Red marks an error, the
 /// primary colour marks focus, and grey is used otherwise.
 /// </summary>
 public static class InputBorders {
  /// <summary>
  /// Watched keeps a control from being hooked twice, and Invalid holds the inputs flagged with an
  /// error; a disposed control is removed from both.
  /// </summary>
  public static readonly Color Normal=Color.FromArgb(155,174,194); static readonly HashSet<Control> Watched=new HashSet<Control>(); static readonly HashSet<Control> Invalid=new HashSet<Control>();
  public static bool IsInput(Control control) { return control is TextBoxBase || control is ComboBox || control is DateTimePicker || control is UpDownBase; }
  public static void SetError(Control control,bool error){ if(error)Invalid.Add(control);else Invalid.Remove(control); if(control.Parent!=null)control.Parent.Invalidate(); }
  /// <summary>
  /// Controls added later are attached through ControlAdded, so inputs created after the first call
  /// still get frames.
  /// </summary>
  public static void Attach(Control root) { if(!Watched.Add(root)) return; root.ControlAdded+=(_,args)=>Attach(args.Control); root.Paint+=PaintBorders; root.Disposed+=(_,__)=>{Watched.Remove(root);Invalid.Remove(root);};
   if(IsInput(root)) { root.BackColor=Color.White; root.ForeColor=CorporateUi.Ink; if(root is TextBoxBase box) box.BorderStyle=BorderStyle.FixedSingle; if(root is ComboBox combo) combo.FlatStyle=FlatStyle.Standard; if(root is UpDownBase up) up.BorderStyle=BorderStyle.FixedSingle; root.Enter+=(_,__)=>{if(root.Parent!=null)root.Parent.Invalidate();}; root.Leave+=(_,__)=>{if(root.Parent!=null)root.Parent.Invalidate();}; root.LocationChanged+=(_,__)=>{if(root.Parent!=null)root.Parent.Invalidate();}; }
   foreach(Control child in root.Controls) Attach(child); }
  /// <summary>
  /// Colour priority is error, then focus anywhere inside the input, then Normal. A 100x20 input at
  /// (10,10) gets a frame at (9,9) sized 102x22.
  /// </summary>
  static void PaintBorders(object sender,PaintEventArgs args) { foreach(Control control in ((Control)sender).Controls) { if(!control.Visible || !IsInput(control)) continue; var outside=control.Bounds; outside.Inflate(1,1); using(var pen=new Pen(Invalid.Contains(control)?CorporateUi.Danger:control.ContainsFocus?Brand.Primary:Normal)) args.Graphics.DrawRectangle(pen,outside); } }
 }
}
