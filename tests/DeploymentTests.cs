/*
 * Checks that UserData.Prepare builds the user data folder from the program's Seed folder, and
 * that ProfileRunner, started on a fresh workspace, ends at the activation form. The first test
 * lays out seed files and existing user files, and records the hash of one installed template in
 * template-history.txt. It then checks which files are copied, which are kept, which are replaced
 * behind a backup and which are set aside in FactoryTemplates.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DalvaTro.Deployment;
using Mellavex.Desktop;
using Mellavex.Lisans.Test;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>The launcher's workspace (D1) and the engine run in it (D2).</summary>
 public class DeploymentTests {
  /// <summary>
  /// Creates the parent folders first, so any nested path can be written.
  /// </summary>
  static string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }
  /// <summary>
  /// Lowercase hex SHA-256 without dashes, the form in which the hash is written to
  /// template-history.txt.
  /// </summary>
  static string Hash(string path) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant(); }

  [Fact]
  public void PrepareCopiesTheSeedKeepsSettingsAndUpdatesOnlyShippedTemplates() {
   var root = TestFiles.NewFolder(); var program = Path.Combine(root, "program"); var data = Path.Combine(root, "data");
   Write(Path.Combine(program, "Seed", "settings", "db.mdb"), "seed"); Write(Path.Combine(program, "Seed", "assets", "logo.png"), "logo");
   Write(Path.Combine(program, "Seed", "template", "teklif.sbl"), "teklif 2"); Write(Path.Combine(program, "Seed", "template", "davet.sbl"), "davet 2");
   Write(Path.Combine(data, "settings", "db.mdb"), "kayıtlarım");
   var shipped = Write(Path.Combine(data, "template", "teklif.sbl"), "teklif 1"); Write(Path.Combine(data, "template", "davet.sbl"), "davet, kişisel");
   // Only teklif.sbl is listed, with the hash of its installed copy, which marks that copy as
   // unedited. davet.sbl has no entry.
   Write(Path.Combine(program, "Seed", "template-history.txt"), "teklif.sbl " + Hash(shipped));
   UserData.Prepare(program, data);
   foreach (var folder in new[] { "templateuser", "Arsiv", "temp", "logs" }) Assert.True(Directory.Exists(Path.Combine(data, folder)));
   // The existing database is kept, while seed files the user lacks, such as the logo, are copied
   // in.
   Assert.Equal("kayıtlarım", File.ReadAllText(Path.Combine(data, "settings", "db.mdb"))); Assert.Equal("logo", File.ReadAllText(Path.Combine(data, "assets", "logo.png")));
   // The listed template is replaced and its old text is kept under backup. The unlisted, edited
   // template stays, and its new default goes to FactoryTemplates with a notice file.
   Assert.Equal("teklif 2", File.ReadAllText(shipped)); Assert.Equal("teklif 1", File.ReadAllText(Path.Combine(data, "backup", "TemplatesBefore-0.1.1.0", "teklif.sbl")));
   Assert.Equal("davet, kişisel", File.ReadAllText(Path.Combine(data, "template", "davet.sbl")));
   Assert.Equal("davet 2", File.ReadAllText(Path.Combine(data, "FactoryTemplates", "davet.sbl"))); Assert.True(File.Exists(Path.Combine(data, "FactoryTemplates", "PERSONAL-TEMPLATES-NOTICE.txt")));
   // A data folder inside the program folder is refused, and a program folder with no seed throws
   // FileNotFoundException.
   Assert.Throws<IOException>(() => UserData.Prepare(program, Path.Combine(program, "data")));
   Assert.Throws<FileNotFoundException>(() => UserData.Prepare(Path.Combine(root, "empty"), data));
  }

  [Fact]
  public void ProfileRunnerRunsTheEngineThatStopsAtTheGate() {
   Workspace.Fresh();
   // The forms that Workspace.Closing returns for the run must include an ActivationForm.
   // ResetLicence in finally undoes the enforcement that the run turns on.
   try { Assert.Contains(Workspace.Closing(form => form is ActivationForm, () => new ProfileRunner().Run(RuntimeHost.Root)), form => form is ActivationForm); }
   finally { Workspace.ResetLicence(); }
  }
 }
}
