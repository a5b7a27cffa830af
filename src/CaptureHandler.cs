/*
 * Turns a newly written .rdc capture into tiles. It first makes sure the local import server
 * answers, then checks the licence or daily capture allowance and asks the user to confirm. It
 * then launches a bundled importer executable that writes into a fresh numbered export folder on
 * the desktop. A static flag, checked and set under a lock, stops a second capture from starting
 * while one is in flight. The flag is cleared on each early exit, on errors and when the importer
 * process exits. The export folder is handed to the import server before the process starts, so a
 * later POST to its import endpoint loads that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using Eto.Forms;                  
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace VallaVel
{
	public class CaptureHandler
	{
		private static readonly object _lock = new object();
		/// <summary>
		/// True from the moment a capture is accepted until the importer process exits or a step
		/// gives up.
		/// </summary>
		private static bool importInProgress = false;

		// Entry point called from the VallaVelCommand when a new .rdc is detected.
		public static async void CheckForNewRdc(string rdcPath)
		{
			// Checking and setting the flag under one lock lets only one of several
			// near-simultaneous watcher events get through. A missing file or a busy import
			// returns without touching the flag.
			lock (_lock)
			{
				if (!File.Exists(rdcPath) || importInProgress)
					return;
				importInProgress = true;
			}

			try
			{
				// If the ping fails, the listener is started and given half a second before a
				// second ping decides. Start swallows its own errors, so a failure shows only as
				// that second ping failing.
				if (!ImportServer.IsServerAvailable())
				{
					ImportServer.Start();
					await Task.Delay(500);
				}

				if (!ImportServer.IsServerAvailable())
				{
					RhinoApp.WriteLine("❌ Importing service failed.");
					importInProgress = false;
					return;
				}

				RhinoApp.WriteLine("👀 New capture detected:");

				bool proceed = true;

				// ---- License / daily limit check ----
				if (LicenseHandler.IsLicenseValidToday())
				{
					string stored = LicenseHandler.GetStoredLicense();
					bool valid = await LicenseHandler.ValidateLicenseWithServer(stored);
					if (!valid)
					{
						proceed = await LicenseDialog.ShowPromptAndCheckAsync();
					}
				}
				else if (!LicenseHandler.CanCaptureToday())
				{
					proceed = await LicenseDialog.ShowPromptAndCheckAsync();
					if (proceed)
						LicenseHandler.RecordCapture("");
				}

				if (!proceed)
				{
					RhinoApp.WriteLine("❌ Import cancelled.");
					importInProgress = false;
					return;
				}

				// ---- Ask user before doing anything ----
				var userChoice = MessageBox.Show(
					"Would you like to import the new capture into the Rhino model space?",
					"Import",
					MessageBoxButtons.YesNo,
					MessageBoxType.Question,
					MessageBoxDefaultButton.Default);

				if (userChoice != DialogResult.Yes)
				{
					RhinoApp.WriteLine("❌ Importation cancelled");
					importInProgress = false;
					return;
				}

				RhinoApp.WriteLine("🚀 Importing capture");

				LicenseHandler.RecordCapture("");
				// This call returns once the process is launched. importInProgress stays true
				// until the process's Exited handler clears it.
				RunGoogleMapsImport(rdcPath);
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine("❌ Import error: " + ex.Message);
				importInProgress = false;
			}
		}

		private static void RunGoogleMapsImport(string rdcFilePath)
		{
			try
			{
				string rootPath = typeof(CaptureHandler).Assembly.Location ?? string.Empty;
				string dir      = Path.GetDirectoryName(rootPath) ?? string.Empty;
				// The importer is looked up beside the plugin assembly, in
				// google_maps/google_maps.exe.
				string importer = Path.Combine(dir, "google_maps", "google_maps.exe");

				if (!File.Exists(importer))
				{
					RhinoApp.WriteLine("❌ some files are not found.");
					importInProgress = false;
					return;
				}

				string desktop        = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				string mainCaptureDir = Path.Combine(desktop, "VallaVel");
				string exportFolder   = GetNextExportFolder(mainCaptureDir);

				// Directory
				Directory.CreateDirectory(exportFolder);

				// Set before the importer runs, so the server's /import endpoint reads this
				// folder.
				ImportServer.UpdateExportFolder(exportFolder);

				bool disableGlobalTiles = AskDisableGlobalTiles();
				string disableString = disableGlobalTiles ? "1" : "0";

				var psi = new ProcessStartInfo
				{
					FileName = importer,
					Arguments = $"\"{rdcFilePath}\" \"{Path.Combine(exportFolder, "sample_")}\" {disableString}",
					UseShellExecute        = false,
					CreateNoWindow         = true,
					RedirectStandardOutput = true,
					RedirectStandardError  = true,
					WorkingDirectory       = Path.Combine(dir, "google_maps")
				};

				// EnableRaisingEvents is what makes the Exited handler below fire.
				var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

				// Output and error handlers run off the UI thread and echo each non-empty line to
				// the command line.
				process.OutputDataReceived += (s, e) =>
				{
					if (!string.IsNullOrEmpty(e.Data))
						RhinoApp.WriteLine("🚀" + e.Data);
				};

				process.ErrorDataReceived += (s, e) =>
				{
					if (!string.IsNullOrEmpty(e.Data))
						RhinoApp.WriteLine("❌ Error: " + e.Data);
				};

				process.Exited += (s, e) =>
				{
					importInProgress = false;
					// Waits for the last output lines before the process and its pipes are released.
					process.WaitForExit();
					process.Dispose();
				};

				process.Start();

				// The asynchronous reads can only begin after Start. They keep draining both
				// redirected pipes while the importer runs.
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
			}
			catch
			{
				RhinoApp.WriteLine("❌ Failed to start google maps importer.");
				importInProgress = false;
			}
		}

		/// <summary>
		/// Takes the highest number among rootPath subfolders named exports plus a number and
		/// returns the next one, padded to at least two digits. For example, exports03 and
		/// exports12 give exports13. A missing root or no match gives exports01, and exports120
		/// gives exports121.
		/// </summary>
		private static string GetNextExportFolder(string rootPath)
		{
			int maxNumber = 0;

			var dirs = Directory.Exists(rootPath)
				? Directory.GetDirectories(rootPath)
				: Array.Empty<string>();

			foreach (var dir in dirs)
			{
				string name = Path.GetFileName(dir);

				// Names of nine characters or more count, so exports100 does and exports7 is
				// ignored; names are compared case-sensitively.
				if (name.StartsWith("exports") && name.Length >= 9)
				{
					// Removes the seven-character exports prefix. Suffixes that don't parse as an
					// int, such as 0a, are skipped.
					string numberPart = name.Substring(7);
					if (int.TryParse(numberPart, out int number))
					{
						if (number > maxNumber)
							maxNumber = number;
					}
				}
			}

			// Put Next folder
			return Path.Combine(rootPath, $"exports{(maxNumber + 1):D2}");
		}

		private static bool AskDisableGlobalTiles()
		{
			var result = MessageBox.Show(
				"Remove large globe tiles that may have been loaded?\n\nYes = Use experimental tile filtering\nNo = (keep all the tiles)",
				"Import Type",
				MessageBoxButtons.YesNo,
				MessageBoxType.Question,
				MessageBoxDefaultButton.Default
			);
			// Only Yes enables filtering, which reaches the importer as "1".
			return result == DialogResult.Yes;
		}
	}
}
