/*
 * Runs the VallaVel command end to end through the shared Host and checks what it leaves behind.
 * Each session test starts from a new install and swaps Eto's message box handler for Answers, so
 * dialogs return scripted results and record their captions. The tests then run the command and
 * wait on console output. The last test talks to ImportServer directly over HTTP on port 5000.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Xunit;

namespace VallaVel.Tests
{
	public class CaptureSessionTests
	{
		/// <summary>The test's own answers: Import to the import question, No to filtering.</summary>
		private class Answers : Rhino.UI.MessageBoxHandler
		{
			/// <summary>
			/// Kept static because the registered factory builds a new Answers for each box, so the
			/// record and the chosen answer must outlive any one instance.
			/// </summary>
			public static readonly List<string> Asked = new List<string>();
			public static DialogResult Import = DialogResult.Yes;

			public override DialogResult ShowDialog(Control parent)
			{
				Asked.Add(Caption);
				// Only the box captioned "Import" gets the configured answer; every other box,
				// such as "Import Type", gets No.
				return Caption == "Import" ? Import : DialogResult.No;
			}
		}

		/// <summary>The capture helper that the command started.</summary>
		private static Process Helper =>
			(Process)typeof(VallaVelCommand).GetField("_mainProcess", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(VallaVelCommand.Instance);

		/// <summary>A new install, whose import question the test answers with import.</summary>
		private static void NewInstallAnswering(DialogResult import)
		{
			// Ensure restarts the UI thread in case an earlier test exited the host, and
			// NewInstall clears the licence record, so today's free capture is available again.
			Host.Ensure();
			Host.NewInstall();
			Answers.Asked.Clear();
			Answers.Import = import;
			// Later message boxes are built by this factory, so every dialog the command shows
			// goes through Answers.
			Eto.Platform.Instance.Add<MessageBox.IHandler>(() => new Answers());
		}

		[Fact]
		public void CaptureIsImportedIntoTheNextExportFolderAndCleanedUpWhenRhinoCloses()
		{
			NewInstallAnswering(DialogResult.Yes);
			string captures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "VallaVel");
			// With exports07 already present, the assertion below expects the session to take
			// exports08.
			Directory.CreateDirectory(Path.Combine(captures, "exports07"));
			// Output before this mark belongs to earlier tests; every check reads only what was
			// written after it.
			int mark = Host.Output.Length;

			Assert.True(RhinoApp.RunScript("VallaVel", true), Host.Output.Substring(mark));
			// WaitFor polls the output for up to 30 seconds, since the capture and import finish
			// after RunScript returns.
			string output = Host.WaitFor(mark, "NoRES: 4 tile(s)");

			Assert.Equal(new[] { "Import", "Import Type" }, Answers.Asked);
			Assert.Contains("Session : exports08", output);
			string exports08 = Path.Combine(captures, "exports08");
			Assert.True(File.Exists(Path.Combine(exports08, "sample_globe_000.obj")));
			// Eight files are four tiles, each an .obj with its .png, and the globe tile is kept,
			// though filtering was answered No.
			Assert.Equal(8, Directory.GetFiles(exports08, "sample_*").Length);
			int noRes = RhinoDoc.ActiveDoc.Layers.FindByFullPath("exports08::NoRES", -1);
			// Four tiles are reported for NoRES, but only three objects are expected on that
			// layer.
			Assert.Equal(3, RhinoDoc.ActiveDoc.Objects.Count(o => o.Attributes.LayerIndex == noRes));

			mark = Host.Output.Length;
			RhinoApp.RunScript("VallaVel", true);
			// The helper from the first run is still alive, so a second run must refuse to start
			// another.
			Assert.Contains("⚠ Capture already running.", Host.Output.Substring(mark));

			// The id is read before Exit, because Helper reads the process from the command's
			// field.
			int helper = Helper.Id;
			RhinoApp.Exit();
			Assert.False(Directory.Exists(Path.Combine(Host.AppData, "lorvono")));
			Assert.True(SpinWait.SpinUntil(() => Process.GetProcesses().All(p => p.Id != helper), 5000));
		}

		[Fact]
		public void NewCaptureIsOfferedOnceThoughTheWatcherReportsItMoreThanOnce()
		{
			NewInstallAnswering(DialogResult.No);
			int mark = Host.Output.Length;

			Assert.True(RhinoApp.RunScript("VallaVel", true), Host.Output.Substring(mark));
			Host.WaitFor(mark, "❌ Importation cancelled");
			// The pause gives the watcher time to report the same capture again; a second offer
			// would add another "Import" to Asked.
			Thread.Sleep(1000);
			// The user closes the helper, which ends the session.
			Helper.Kill();
			Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(Path.Combine(Host.AppData, "lorvono")), 5000));

			Assert.Equal(new[] { "Import" }, Answers.Asked);
		}

		[Fact]
		public async Task ImportServerAnswersPingAndRejectsOtherRequests()
		{
			Host.Ensure();
			ImportServer.Start();
			try
			{
				using var client = new HttpClient();
				var ping = await client.GetAsync("http://localhost:5000/ping");
				Assert.Equal(200, (int)ping.StatusCode);
				Assert.Equal("pong", await ping.Content.ReadAsStringAsync());

				// A folder name built from a new GUID under temp does not exist, so the POST to
				// /import is expected to answer 400.
				ImportServer.UpdateExportFolder(Path.Combine(Path.GetTempPath(), "gone" + Guid.NewGuid().ToString("N")));
				Assert.Equal(400, (int)(await client.PostAsync("http://localhost:5000/import", null)).StatusCode);
				// /import answers only POST; a GET is expected to get 404.
				Assert.Equal(404, (int)(await client.GetAsync("http://localhost:5000/import")).StatusCode);
			}
			finally
			{
				// Stopped in finally, so port 5000 is free for the session tests even when an
				// assertion fails.
				ImportServer.Stop();
			}
		}
	}
}
