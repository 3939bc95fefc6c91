using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mellavex.Desktop;

namespace Mellavex.Tests {
 /// <summary>
 /// The test folder as the user workspace, as ProfileRunner's domain has it: the engine stand-in
 /// resolved from MellavexAsistanMotor.exe, the built seed database and templates, the settings at
 /// their defaults and the licence policy off.
 /// </summary>
 static class Workspace {
  static Workspace() { AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => new AssemblyName(args.Name).Name == "UzlastirmaPro" ? Assembly.LoadFrom(Path.Combine(RuntimeHost.Root, "MellavexAsistanMotor.exe")) : null; }
  public static string Seed { get { return Path.GetFullPath(Path.Combine(RuntimeHost.Root, "..", "..", "build", "Seed")); } }
  /// <summary>Call from a test class's constructor, before any method naming the engine's types is compiled.</summary>
  public static ApplicationSettingsBase Fresh() {
   foreach (var folder in new[] { "settings", "template", "FactoryTemplates", "templateuser" }) Directory.CreateDirectory(Path.Combine(RuntimeHost.Root, folder));
   File.Copy(Path.Combine(Seed, "settings", "db.mdb"), Path.Combine(RuntimeHost.Root, "settings", "db.mdb"), true);
   foreach (var file in new[] { "archive-location.xml", "signin.dpapi", "signin.dpapi.previous" }) File.Delete(Path.Combine(RuntimeHost.Root, "settings", file));
   foreach (var file in Directory.GetFiles(Path.Combine(RuntimeHost.Root, "templateuser"))) File.Delete(file);
   foreach (var template in Directory.GetFiles(Path.Combine(Seed, "template"))) foreach (var folder in new[] { "template", "FactoryTemplates" }) File.Copy(template, Path.Combine(RuntimeHost.Root, folder, Path.GetFileName(template)), true);
   var settings = RuntimeHost.Settings; foreach (SettingsProperty property in settings.Properties) settings[property.Name] = property.DefaultValue;
   return settings;
  }
  public static DbCommand Command(DbConnection connection, string sql, params object[] values) {
   var command = connection.CreateCommand(); command.CommandText = sql;
   foreach (var value in values) { var parameter = command.CreateParameter(); parameter.Value = value; command.Parameters.Add(parameter); }
   return command;
  }
  public static int Execute(string sql, params object[] values) { using (DbConnection connection = RuntimeHost.OpenDatabase()) using (var command = Command(connection, sql, values)) return command.ExecuteNonQuery(); }
  public static string Scalar(string sql, params object[] values) { using (DbConnection connection = RuntimeHost.OpenDatabase()) using (var command = Command(connection, sql, values)) return Convert.ToString(command.ExecuteScalar()); }
  public static void ResetLicence() { typeof(LicensePolicy).GetProperty("Enforced").SetValue(null, false); LicensePolicy.Client?.Dispose(); typeof(LicensePolicy).GetProperty("Client").SetValue(null, null); }
  /// <summary>Runs action while a timer hands each window that match picks to answer, or closes it; returns those windows.</summary>
  public static List<Form> Closing(Func<Form, bool> match, Action action, Action<Form> answer = null) {
   var closed = new List<Form>();
   using (var timer = new Timer { Interval = 100 }) {
    timer.Tick += delegate { foreach (var form in Application.OpenForms.Cast<Form>().Where(match).Except(closed).ToArray()) { closed.Add(form); (answer ?? (window => window.Close()))(form); } };
    timer.Start(); action();
   }
   return closed;
  }
  public static T Show<T>(T form) where T : Form { form.Show(); for (int i = 0; i < 5; i++) Application.DoEvents(); return form; }
  public static T Find<T>(Control parent, string name) where T : Control { return (T)CorporateUi.Find(parent, name); }
 }
}
