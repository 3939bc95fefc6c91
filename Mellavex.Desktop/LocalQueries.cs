/*
 * Looks up which case a party belongs to. A non-numeric id gives "", and so does a missing row,
 * because Convert.ToString turns a null result into an empty string.
 */
using System;
using System.Data.OleDb;

namespace Mellavex.Desktop {
public static class LocalQueries {
    public static string PartyCaseId(string partyId) {
        int id; if (!int.TryParse(partyId, out id)) return "";
        using (OleDbConnection connection = RuntimeHost.OpenDatabase()) using (OleDbCommand command = new OleDbCommand("SELECT TOP 1 taraf_dosya_id FROM taraflar WHERE taraf_id=?", connection)) { command.Parameters.Add("id", OleDbType.Integer).Value = id; return Convert.ToString(command.ExecuteScalar()); }
    }
}
}
