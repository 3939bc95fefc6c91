/*
 * Applies shared window behaviour to every form. Initialize sets the process's taskbar identity
 * and, on every idle, passes all open forms to Attach; Attach handles each form only once. Attach
 * sets the icon, places new forms under an open "islistesi" form, wires the input frames and fits
 * the window to its screen when it is shown. Fit shrinks a normal-state window to fit a working
 * area and centres it there.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.IO;using System.Linq;using System.Runtime.InteropServices;using System.Windows.Forms;
namespace Mellavex.Desktop {
 public static class WindowPolicy {
  [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
  static bool initialized;
  /// <summary>
  /// The flag makes repeated calls do nothing. Hooking Idle reaches forms opened anywhere without
  /// their own code calling Attach.
  /// </summary>
  public static void Initialize(){ if(initialized)return; initialized=true; SetCurrentProcessExplicitAppUserModelID(Brand.ApplicationId); Application.Idle+=(_,__)=>{ foreach(var form in Application.OpenForms.Cast<Form>().ToArray())Attach(form); }; }
  static readonly HashSet<Form> Forms=new HashSet<Form>();
  /// <summary>
  /// A form not yet visible becomes owned by the first "islistesi" form and leaves the taskbar;
  /// forms already visible are left as they are. For "Istinabe" and "Test" forms, the natural
  /// client size is kept as the scroll minimum and set again on each resize in normal state.
  /// </summary>
  public static void Attach(Form form){ if(Forms.Contains(form))return; Forms.Add(form); var icon=Path.Combine(RuntimeHost.Root,"assets",Brand.IconFile); if(File.Exists(icon)){var appIcon=new Icon(icon,256,256);form.Icon=appIcon;form.Disposed+=(_,__)=>appIcon.Dispose();} var owner=Application.OpenForms.Cast<Form>().FirstOrDefault(candidate=>candidate.GetType().Name=="islistesi"); if(!form.Visible&&owner!=null&&!ReferenceEquals(owner,form)&&form.ShowInTaskbar){form.Owner=owner;form.ShowInTaskbar=false;} InputBorders.Attach(form); Action fit=()=>Fit(form,Screen.FromControl(form.Owner??form).WorkingArea); form.Shown+=(_,__)=>fit(); if(form.GetType().Name=="Istinabe"||form.GetType().Name=="Test"){var natural=form.ClientSize;form.AutoScroll=true;form.AutoScrollMinSize=natural;form.Resize+=(_,__)=>{if(form.WindowState==FormWindowState.Normal)form.AutoScrollMinSize=natural;};} if(form.Visible)fit(); form.Disposed+=(_,__)=>Forms.Remove(form); }
  /// <summary>
  /// A 1400x800 form in a 1366x728 area at the origin, with no owner, becomes 1366x728. It centres
  /// at (683,364), giving the location (0,0). Scrolling is turned on with the old client size
  /// unless a fill-docked scrolling child already exists. The location is clamped so the window
  /// stays inside the area.
  /// </summary>
  public static void Fit(Form form,Rectangle area){ if(form.WindowState!=FormWindowState.Normal)return; var clientSize=form.ClientSize; var exceeds=form.Width>area.Width||form.Height>area.Height; form.MinimumSize=new Size(Math.Min(form.MinimumSize.Width,area.Width),Math.Min(form.MinimumSize.Height,area.Height)); form.Size=new Size(Math.Min(form.Width,area.Width),Math.Min(form.Height,area.Height)); if(exceeds&&form.GetType().Name!="islistesi"&&!CorporateUi.Descendants(form).OfType<ScrollableControl>().Any(control=>control.Dock==DockStyle.Fill&&control.AutoScroll)){form.AutoScroll=true;form.AutoScrollMinSize=clientSize;} var center=form.Owner==null?new Point(area.Left+area.Width/2,area.Top+area.Height/2):new Point(form.Owner.Left+form.Owner.Width/2,form.Owner.Top+form.Owner.Height/2); form.Location=new Point(Math.Max(area.Left,Math.Min(center.X-form.Width/2,area.Right-form.Width)),Math.Max(area.Top,Math.Min(center.Y-form.Height/2,area.Bottom-form.Height))); }
 }
}
