using System;
using System.Data.Common;
using System.IO;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 public class DatabaseTests {
  /// <summary>A fresh copy of the built seed database as the workspace's settings/db.mdb.</summary>
  static void FreshDatabase() {
   var target = Path.Combine(RuntimeHost.Root, "settings", "db.mdb"); Directory.CreateDirectory(Path.GetDirectoryName(target));
   File.Copy(Path.Combine(RuntimeHost.Root, "..", "..", "build", "Seed", "settings", "db.mdb"), target, true);
  }
  static DbCommand Command(DbConnection connection, string sql, params object[] values) {
   var command = connection.CreateCommand(); command.CommandText = sql;
   foreach (var value in values) { var parameter = command.CreateParameter(); parameter.Value = value; command.Parameters.Add(parameter); }
   return command;
  }

  [Fact]
  public void PartyCaseIdFindsThePartysCase() {
   FreshDatabase(); int partyId;
   using (var connection = RuntimeHost.OpenDatabase()) {
    Command(connection, "INSERT INTO taraflar (taraf_dosya_id,taraf_ad_soyad) VALUES (?,?)", 42, "Ayşe Yılmaz").ExecuteNonQuery();
    partyId = (int)Command(connection, "SELECT MAX(taraf_id) FROM taraflar").ExecuteScalar();
   }
   Assert.Equal("42", LocalQueries.PartyCaseId(partyId.ToString()));
   Assert.Equal("", LocalQueries.PartyCaseId((partyId + 1).ToString()));
   Assert.Equal("", LocalQueries.PartyCaseId("abc"));
   Assert.Equal(partyId, (int)NotificationWorkflow.Parties(42).Rows[0]["taraf_id"]);
  }

  [Fact]
  public void WithoutWriteRightsReadsWorkAndWritesFail() {
   FreshDatabase(); var enforced = typeof(LicensePolicy).GetProperty("Enforced");
   try {
    enforced.SetValue(null, true);
    using (var connection = RuntimeHost.OpenDatabase()) {
     Assert.Equal(1, Command(connection, "SELECT kullanici_id FROM kullanicilar WHERE kullanici_id=?", 1).ExecuteScalar());
     var update = Command(connection, "UPDATE kullanicilar SET kullanici_ek1=? WHERE kullanici_id=?", "Ankara", 1);
     Assert.ThrowsAny<Exception>(() => update.ExecuteNonQuery());
     var ran = false; Func<DbCommand, int> run = command => { ran = true; return command.ExecuteNonQuery(); };
     Assert.Throws<InvalidOperationException>(() => LicensePolicy.InvokeInt(run, update));
     Assert.False(ran);
    }
   } finally {
    enforced.SetValue(null, false); LicensePolicy.Client?.Dispose(); typeof(LicensePolicy).GetProperty("Client").SetValue(null, null);
   }
   using (var connection = RuntimeHost.OpenDatabase()) Assert.Equal(1, Command(connection, "UPDATE kullanicilar SET kullanici_ek1=? WHERE kullanici_id=?", "Ankara", 1).ExecuteNonQuery());
  }
 }
}
