/*
 * Works against the database that RuntimeHost.OpenDatabase opens after Workspace.Fresh. The first
 * test ties a new party row to its case through LocalQueries and NotificationWorkflow. The second
 * turns licence enforcement on and checks that reads still work while writes fail, both in the
 * database and through LicensePolicy.InvokeInt.
 */
using System;
using System.Data.Common;
using Mellavex.Desktop;
using Xunit;

namespace Mellavex.Tests {
 public class DatabaseTests {
  [Fact]
  public void PartyCaseIdFindsThePartysCase() {
   Workspace.Fresh(); int partyId;
   using (var connection = RuntimeHost.OpenDatabase()) {
    Workspace.Command(connection, "INSERT INTO taraflar (taraf_dosya_id,taraf_ad_soyad) VALUES (?,?)", 42, "Ayşe Yılmaz").ExecuteNonQuery();
    // The id generated for the inserted row is read back, so the lookups below use the real key.
    partyId = (int)Workspace.Command(connection, "SELECT MAX(taraf_id) FROM taraflar").ExecuteScalar();
   }
   Assert.Equal("42", LocalQueries.PartyCaseId(partyId.ToString()));
   // An id past the newest row and a non-numeric id both give an empty string, not an exception.
   Assert.Equal("", LocalQueries.PartyCaseId((partyId + 1).ToString()));
   Assert.Equal("", LocalQueries.PartyCaseId("abc"));
   Assert.Equal(partyId, (int)NotificationWorkflow.Parties(42).Rows[0]["taraf_id"]);
  }

  [Fact]
  public void WithoutWriteRightsReadsWorkAndWritesFail() {
   // Enforced is set by reflection. The finally block restores the licence state for the other
   // tests.
   Workspace.Fresh(); var enforced = typeof(LicensePolicy).GetProperty("Enforced");
   try {
    enforced.SetValue(null, true);
    using (var connection = RuntimeHost.OpenDatabase()) {
     Assert.Equal(1, Workspace.Command(connection, "SELECT kullanici_id FROM kullanicilar WHERE kullanici_id=?", 1).ExecuteScalar());
     var update = Workspace.Command(connection, "UPDATE kullanicilar SET kullanici_ek1=? WHERE kullanici_id=?", "Ankara", 1);
     Assert.ThrowsAny<Exception>(() => update.ExecuteNonQuery());
     var ran = false; Func<DbCommand, int> run = command => { ran = true; return command.ExecuteNonQuery(); };
     Assert.Throws<InvalidOperationException>(() => LicensePolicy.InvokeInt(run, update));
     // InvokeInt throws before it calls the delegate, which ran staying false shows.
     Assert.False(ran);
    }
   } finally { Workspace.ResetLicence(); }
   // Once the licence is reset, the same update succeeds and affects exactly one row.
   using (var connection = RuntimeHost.OpenDatabase()) Assert.Equal(1, Workspace.Command(connection, "UPDATE kullanicilar SET kullanici_ek1=? WHERE kullanici_id=?", "Ankara", 1).ExecuteNonQuery());
  }
 }
}
