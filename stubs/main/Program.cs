// Stand-in for the capture helper (a browser capture program) that the plug-in starts as
// main/main.exe: not that program. Given --imports <folder>, it writes one capture into the folder,
// capture_<time>.rdc, a zip archive of the sample tiles in capture/, then stays running, as the
// browser does, until it is closed or its imports folder is deleted.
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

int at = Array.IndexOf(args, "--imports");
if (at < 0 || at + 1 >= args.Length)
{
	Console.Error.WriteLine("usage: main.exe --imports <folder>");
	return 2;
}
string imports = args[at + 1];
// The user takes a while to capture; the plug-in watches the folder by then.
Thread.Sleep(2000);
string capture = Path.Combine(imports, $"capture_{DateTime.Now:yyyyMMdd_HHmmss}.rdc");
ZipFile.CreateFromDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "capture"), capture);
Console.WriteLine("Capture written: " + capture);
while (Directory.Exists(imports))
	Thread.Sleep(500);
return 0;
