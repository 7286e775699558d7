// Starts the host and reads one command a line from standard input, so a file of commands can be
// piped in: dotnet run --project example < example/session.txt
using System;
using System.IO;

var host = new Host(Path.Combine(Environment.CurrentDirectory, "UserData"));
Console.Write(host.ShowPage());
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
    try { Console.Write(host.Run(line)); }
    catch (Exception e) { Console.WriteLine("! " + e.Message); }
    if (line.Trim() == "quit") break;
}
