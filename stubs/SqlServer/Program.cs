// SQL Server 的替身(stand-in)的启动程序: dotnet run --project stubs/SqlServer -- PORT SCRIPT
using System;
using System.Threading;

var server = new SqlServerStandIn.TdsServer(int.Parse(args[0]));
server.Start(args[1]);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
Thread.Sleep(Timeout.Infinite);
