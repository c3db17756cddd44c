// Stand-in for the application server, started as: AppServer <port> <user> <password> [idleSeconds]
using System;
using System.Threading;

var server = new AppServer.Server(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 600);
server.Start();
Console.WriteLine("App server stand-in listening on 127.0.0.1:" + server.Port);
Thread.Sleep(Timeout.Infinite);
