// Starts the stand-ins for a person or the example and runs until stopped:
// dotnet run --project stubs -- <SQL Server port> [file.sql ...]
var sqlServer = new Stubs.SqlServerStub(int.Parse(args[0]));
foreach (var file in args.Skip(1))
    sqlServer.LoadFile(file);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{sqlServer.Port}");
Thread.Sleep(Timeout.Infinite);
