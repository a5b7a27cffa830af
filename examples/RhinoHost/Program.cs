// The start: a short console program that does Rhino's part with the stand-in RhinoCommon. It loads
// VallaVel.dll and hands each typed line to Rhino's command line until Exit or the end of input.
using System;
using System.IO;
using Rhino;

Console.OutputEncoding = new System.Text.UTF8Encoding(false);
RhinoApp.Start();
RhinoApp.LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VallaVel.dll"));
Console.WriteLine("Command (VallaVel, VallaVelImportFolder, Exit):");
string line;
while ((line = Console.ReadLine()) != null && !line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
	RhinoApp.RunScript(line, true);
RhinoApp.Exit();
