// Starts both stand-ins for a person or the example and runs until stopped:
// dotnet run --project stubs -- <SQL Server port> <provider port> <provider folder> [file.sql ...]
var sqlServer = new Stubs.SqlServerStub(int.Parse(args[0]));
var provider = new Stubs.AcomStub(int.Parse(args[1]), args[2]);
foreach (var file in args.Skip(3))
    sqlServer.LoadFile(file);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{sqlServer.Port}; provider stand-in on http://127.0.0.1:{provider.Port}/");
Thread.Sleep(Timeout.Infinite);
