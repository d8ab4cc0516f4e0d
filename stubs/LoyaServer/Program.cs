// Stand-in for the loyalty service: runs LoyaService at the URL given as the argument.
using System;
using System.Threading;

var url = args.Length > 0 ? args[0] : "http://localhost:5080/";
using var service = new LoyaServer.LoyaService(url);
Console.WriteLine("Loya stand-in listening at " + url + ", Ctrl+C stops it");
Thread.Sleep(Timeout.Infinite);
