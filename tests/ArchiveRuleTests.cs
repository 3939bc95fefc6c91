/*
 * Checks the archive-location rules in ArchivePaths and the password record kept by
 * CredentialStore. The archive tests share one setting file under RuntimeHost.Root, so they clear
 * it and its backup through RemoveSetting, which keeps a root set by one test from carrying into
 * the next. The credential test uses its own file in a new folder and needs no cleanup.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 /// <summary>Rules of the archive location (M10) and the stored sign-in password (M9).</summary>
 public class ArchiveRuleTests {
  /// <summary>
  /// The tests check that this file is absent to show that a refused Configure wrote nothing.
  /// </summary>
  static readonly string Setting = Path.Combine(RuntimeHost.Root, "settings", "archive-location.xml");
  static void RemoveSetting() {
   // Deletes the setting and its .previous copy, then deletes the settings folder only if nothing
   // else is left in it.
   foreach (var file in new[] { Setting, Setting + ".previous" }) if (File.Exists(file)) File.Delete(file);
   var folder = Path.GetDirectoryName(Setting); if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
  }

  [Fact]
  public void SafeNameReplacesInvalidCharactersAndRefusesEmptyNames() {
   // Leading and trailing spaces and dots are trimmed and the separator becomes an underscore, so
   // " 12/5. " gives 12_5.
   Assert.Equal("12_5", ArchivePaths.SafeName(" 12" + Path.DirectorySeparatorChar + "5. "));
   // Null, and every name that is empty once spaces and dots are trimmed, throws IOException.
   foreach (var name in new[] { null, "", "  ", ".", "..", " ... " }) Assert.Throws<IOException>(() => ArchivePaths.SafeName(name));
  }

  [Fact]
  public void ConfigureRefusesRootsAndNestingWithoutWritingTheSetting() {
   RemoveSetting();
   try {
    var archive = ArchivePaths.Root;
    // A drive root, a folder inside the current archive and the archive's parent are each refused,
    // with or without the move flag.
    Assert.Throws<IOException>(() => ArchivePaths.Configure(Path.GetPathRoot(archive), false));
    Assert.Throws<IOException>(() => ArchivePaths.Configure(Path.Combine(archive, "alt"), true));
    Assert.Throws<IOException>(() => ArchivePaths.Configure(Path.GetDirectoryName(archive), true));
    // Nothing was persisted, and the root is unchanged.
    Assert.False(File.Exists(Setting)); Assert.Equal(archive, ArchivePaths.Root);
   } finally { RemoveSetting(); }
  }

  [Fact]
  public void ConfigureMovesVerifiedFilesBeforeSwitchingAndKeepsTheOldArchive() {
   var old = Path.Combine(TestFiles.NewFolder(), "eski"); var next = Path.Combine(TestFiles.NewFolder(), "yeni");
   try {
    ArchivePaths.Configure(old, false);
    Assert.Equal(old, ArchivePaths.Root);
    var nested = Path.Combine(old, "2026", "12_5", "belge.docx"); Directory.CreateDirectory(Path.GetDirectoryName(nested));
    File.WriteAllText(nested, "belge"); File.WriteAllText(Path.Combine(old, "not.txt"), "not");
    // A same-named file with other content stops the move before any copy, and the setting stays.
    Directory.CreateDirectory(next); File.WriteAllText(Path.Combine(next, "not.txt"), "farklı");
    Assert.Throws<IOException>(() => ArchivePaths.Configure(next, true));
    Assert.Equal(old, ArchivePaths.Root); Assert.False(Directory.Exists(Path.Combine(next, "2026")));
    // An identical one is accepted, so the move resumes.
    File.WriteAllText(Path.Combine(next, "not.txt"), "not");
    ArchivePaths.Configure(next, true);
    Assert.Equal(next, ArchivePaths.Root);
    Assert.Equal("belge", File.ReadAllText(Path.Combine(next, "2026", "12_5", "belge.docx")));
    // Both trees still hold their files afterwards, so moving copies the data and leaves the old
    // archive as it was.
    Assert.Equal("belge", File.ReadAllText(nested)); Assert.True(File.Exists(Path.Combine(old, "not.txt")));
   } finally { RemoveSetting(); }
  }

  [Fact]
  public void CredentialStoreVerifiesOnlyTheRightPasswordAndRefusesWeakOrOddRecords() {
   // Prepare turns down the three-letter password. The accepted one is prepared and installed as
   // the stored record.
   var path = Path.Combine(TestFiles.NewFolder(), "credential.dat"); var store = new CredentialStore(path);
   Assert.Throws<InvalidOperationException>(() => store.Prepare("abc"));
   store.Install(store.Prepare("gizli1"));
   Assert.True(store.Verify("gizli1")); Assert.False(store.Verify("gizli2"));
   // A record that matches its password but asks for too few iterations is refused.
   var salt = new byte[32]; new Random(7).NextBytes(salt);
   byte[] hash; using (var derive = new Rfc2898DeriveBytes("gizli1", salt, 1000, HashAlgorithmName.SHA256)) hash = derive.GetBytes(32);
   var record = "{\"salt\":\"" + Convert.ToBase64String(salt) + "\",\"hash\":\"" + Convert.ToBase64String(hash) + "\",\"version\":1,\"iterations\":1000}";
   store.Install(ProtectedData.Protect(Encoding.UTF8.GetBytes(record), null, DataProtectionScope.CurrentUser));
   Assert.False(store.Verify("gizli1"));
  }
 }
}
