// The device runner: the app's start. Starts the device stand-in on a storage root, then reads one
// command a line from standard input, runs it, and prints the screen (see README).
using System;
using System.IO;
using Host;

string root = "device", site = null, manufacturer = "Google";
int sdk = 28;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--root": root = args[i + 1]; break;
        case "--site": site = args[i + 1]; break;
        case "--sdk": sdk = int.Parse(args[i + 1]); break;
        case "--manufacturer": manufacturer = args[i + 1]; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}

using var network = site == null ? null : new SiteProxy(Path.GetFullPath(site));
Device.Start(root, typeof(com.Drabelix.ZoomFI.App.MainActivity).Assembly, sdk, manufacturer, network);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Console.WriteLine("> " + line);
    Console.Write(Runner.Execute(line));
}
return 0;
