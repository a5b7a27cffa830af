using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Rhino;
using VallaVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaVel.Tests
{
	/// <summary>
	/// One stand-in Rhino for the whole run, with the plug-in loaded as Rhino loads it, and the
	/// console output that it writes.
	/// </summary>
	internal static class Host
	{
		private static readonly StringWriter output = new StringWriter();
		private static readonly TextWriter synchronizedOutput = TextWriter.Synchronized(output);

		static Host()
		{
			// tests.runsettings gives the test host its own HOME; it is emptied, so each run starts
			// as a new install.
			string home = Environment.GetEnvironmentVariable("HOME");
			if (!home.EndsWith("vallavel-tests-home"))
				throw new InvalidOperationException("Run the tests with tests.runsettings: HOME is " + home);
			if (Directory.Exists(home)) Directory.Delete(home, true);
			Directory.CreateDirectory(home);

			RhinoApp.Start();
			Console.SetOut(synchronizedOutput);
			RhinoApp.LoadPlugIn(typeof(VallaVelPlugin).Assembly.Location);
		}

		public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

		public static string Output
		{
			get { lock (synchronizedOutput) return output.ToString(); }
		}

		/// <summary>Forgets the captures and the licence on record, as on a new install.</summary>
		public static void NewInstall()
		{
			var key = typeof(LicenseHandler).GetField("RegistryBasePath", BindingFlags.NonPublic | BindingFlags.Static);
			Registry.CurrentUser.DeleteSubKeyTree((string)key.GetValue(null), false);
		}

		/// <summary>Starts the UI thread again after a test closed the host.</summary>
		public static void Ensure() => RhinoApp.Start();

		/// <summary>Waits up to the time-out for the output written since mark to hold text.</summary>
		public static string WaitFor(int mark, string text, int seconds = 30)
		{
			for (int i = 0; i < seconds * 10 && !Output.Substring(mark).Contains(text); i++)
				Thread.Sleep(100);
			string since = Output.Substring(mark);
			Assert.True(since.Contains(text), $"No \"{text}\" in:\n{since}");
			return since;
		}
	}
}
