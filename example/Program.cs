// The host's part, and no more: dotnet run --project example -- "<system connection string>" <company database>
using System;
using System.Data.SqlClient;
using Zalvario.Meep.Connector;

var system = args[0];
var company = new SqlConnectionStringBuilder(system) { InitialCatalog = args[1] }.ToString();

Console.WriteLine($"RemoteBankAccount.Refresh: {RemoteBankAccount.Refresh(company, out var message)} {message}");
Console.WriteLine($"VcardOperation.ProcessPendingFiles: {VcardOperation.ProcessPendingFiles(system, args[1], out message)} {message}");
try
{
    VcardOperation.ProcessAllPendingFiles(system);
    Console.WriteLine("VcardOperation.ProcessAllPendingFiles: True");
}
catch (Exception e)
{
    Console.WriteLine($"VcardOperation.ProcessAllPendingFiles: False {e.Message}");
}
