// Stand-in for the tile importer that the plug-in starts as google_maps/google_maps.exe: not that
// program. Given <capture.rdc> <output prefix> <1|0>, it writes each tile of the capture archive as
// <prefix><NAME>.obj and .png, leaving out the tiles named globe… when the third argument is 1, then
// asks the plug-in's import server to import them. Errors go to standard error, with exit code 1.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

try
{
	if (args.Length != 3) throw new ArgumentException("usage: google_maps.exe <capture.rdc> <output prefix> <1|0>");
	bool skipGlobe = args[2] == "1";
	using (var capture = ZipFile.OpenRead(args[0]))
	{
		foreach (var tile in capture.Entries.Where(e => e.Name.EndsWith(".obj")).OrderBy(e => e.Name))
		{
			string name = Path.GetFileNameWithoutExtension(tile.Name);
			if (skipGlobe && name.StartsWith("globe")) continue;
			foreach (var file in capture.Entries.Where(e => Path.GetFileNameWithoutExtension(e.Name) == name))
				using (var from = file.Open())
				using (var to = File.Create(args[1] + file.Name))
					from.CopyTo(to);
			Console.WriteLine($" Tile {name} written");
		}
	}
	using (var client = new WebClient())
		client.UploadString("http://localhost:5000/import", "POST", "");
	return 0;
}
catch (Exception ex)
{
	Console.Error.WriteLine(ex.Message);
	return 1;
}
