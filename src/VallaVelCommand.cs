/*
 * Implements the VallaVel command, which starts a capture session. It launches the bundled
 * main.exe helper pointed at an AppData imports folder, starts the import server, and watches that
 * folder for .rdc files, passing each new or rewritten one to CaptureHandler on the UI thread. A
 * static flag keeps a second session from starting until cleanup runs, which happens when the
 * helper exits or Rhino closes. Watcher events are debounced per path by last-write time and a
 * half-second delay, so the several events one write raises lead to one check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Concurrent;

namespace VallaVel
{

	[System.Runtime.InteropServices.Guid("01904F20-B587-4F95-B169-B4D8738535D2")]
	public class VallaVelCommand : Command
	{
		/// <summary>
		/// Guards the check-and-set of _running, which is static so it holds across instances.
		/// </summary>
		private static readonly object _lock = new object();
		public static VallaVelCommand Instance { get; private set; }
		private FileSystemWatcher _rdcWatcher;
		private Process _mainProcess;
		/// <summary>
		/// Maps each path to the last-write time already passed on, or to DateTime.MaxValue while
		/// that path is waiting out its delay.
		/// </summary>
		private readonly ConcurrentDictionary<string, DateTime> _lastProcessed = new ConcurrentDictionary<string, DateTime>();
		private static bool _running = false;

		public VallaVelCommand()
		{
			Instance = this;

			// Clean up temps when Rhino closes
			RhinoApp.Closing += (s, e) =>
			{
				// Makes sure the helper is killed and the temp folder removed when Rhino shuts
				// down mid-session.
				try { CleanupAfterCapture(); }
				catch { }
			};
		}

		public override string EnglishName => "VallaVel";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			try
			{
				lock (_lock)
				{
					// A second run while a session is active reports Success and changes nothing.
					if (_running)
					{
						RhinoApp.WriteLine("⚠ Capture already running.");
						return Result.Success;
					}
					_running = true;
				}

				// The helper writes .rdc files into AppData/lorvono/imports, and this folder is
				// deleted again in cleanup.
				string importFolder = Path.Combine(
					Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "lorvono"),
					"imports"
				);
				// FileSystemWatcher needs the folder to exist when the watcher is created below.
				Directory.CreateDirectory(importFolder);

				string rootPath = typeof(VallaVelCommand).Assembly.Location ?? string.Empty;
				string dir      = Path.GetDirectoryName(rootPath) ?? string.Empty;
				string mainDir  = Path.Combine(dir, "main");
				string mainExe  = Path.Combine(mainDir, "main.exe");

				if (!File.Exists(mainExe))
				{
					RhinoApp.WriteLine("❌ some files are not found, please reinstall the plugin again");
					// The flag is cleared so the command can be retried after reinstalling.
					_running = false;
					return Result.Failure;
				}

				var psi = new ProcessStartInfo
				{
					FileName = mainExe,
					Arguments = $"--imports \"{importFolder}\"",
					WorkingDirectory = mainDir,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				_mainProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };
				// Fires only because EnableRaisingEvents is set, and it runs off the UI thread.
				_mainProcess.Exited += OnMainProcessExited;
				_mainProcess.Start();

				// The server and watcher start after the helper, so the first .rdc it writes is
				// picked up.
				ImportServer.Start();
				StartRdcWatcher(importFolder);

				RhinoApp.WriteLine("🌐 You can now import captures! Try to get more than 5000 frames before pressing F12 for better results");
				RhinoApp.WriteLine("🌐 If the dialog does not appear after pressing F12, please close the browser and start again.");
				RhinoApp.WriteLine("🌐 Tip: For better quality, zoom out in the browser (up to around 25%).");
				RhinoApp.WriteLine("🌐 Lower zoom levels generally produce higher quality captures, but may increase import time or system load.");
				RhinoApp.WriteLine("🌐 If you want to reimport again a capture already processed, type VallaVelImportFolder and pick the folder you want to import -> Desktop\\vallavel\\exports[X]");
				RhinoApp.WriteLine("🌐 If the import dialog does not appear when pressing F12, please close the browser window and type vallavel again.");

				return Result.Success;
			}
			catch
			{
				_running = false;
				RhinoApp.WriteLine("❌ Plugin execution error.");
				return Result.Failure;
			}
		}

		private void OnMainProcessExited(object sender, EventArgs e)
		{
			// Cleanup is posted to the UI thread, where the closing handler also runs it.
			RhinoApp.InvokeOnUiThread(CleanupAfterCapture);
		}

		/// <summary>
		/// Stops the server and watcher, deletes the whole lorvono AppData folder including any
		/// .rdc not yet handled, closes the helper, and lets the command run again.
		/// </summary>
		private void CleanupAfterCapture()
		{
			try
			{
				ImportServer.Stop();
				StopWatcher();

				// Delete TEMP
				string lorvonoTemp = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"lorvono"
				);

				// Recursive delete of the whole folder, so the watcher must already be stopped.
				if (Directory.Exists(lorvonoTemp)) Directory.Delete(lorvonoTemp, true);

				// The helper is closed if it still runs, as when Rhino closes, and its handle released.
				if (_mainProcess != null && !_mainProcess.HasExited) _mainProcess.Kill();
				_mainProcess?.Dispose();
				_mainProcess = null;
			}
			catch { }

			// Cleared outside the try so the command can start again even if cleanup threw.
			_running = false;
		}

		private void StartRdcWatcher(string folder)
		{
			_rdcWatcher = new FileSystemWatcher(folder)
			{
				Filter = "*.rdc",
				IncludeSubdirectories = false,
				NotifyFilter = NotifyFilters.FileName |
							   NotifyFilters.LastWrite |
							   NotifyFilters.CreationTime,
				EnableRaisingEvents = true
			};

			// A new file usually raises Created followed by one or more Changed events, and all of
			// them go through the same debounce.
			_rdcWatcher.Created += OnFileChanged;
			_rdcWatcher.Changed += OnFileChanged;
		}

		private void StopWatcher()
		{
			if (_rdcWatcher != null)
			{
				_rdcWatcher.EnableRaisingEvents = false;
				_rdcWatcher.Dispose();
				_rdcWatcher = null;
			}
		}

		private void OnFileChanged(object sender, FileSystemEventArgs e)
		{
			string path = e.FullPath;

			if (!File.Exists(path)) return;

			var lastWrite = File.GetLastWriteTime(path);
			lock (_lastProcessed)
			{
				// Example: a file written at time T raises three events. The first stores
				// MaxValue, and the other two see MaxValue >= T and return. After the delay T is
				// stored, so later events with the same time return, while a rewrite at a later
				// time passes.
				if (_lastProcessed.TryGetValue(path, out var stored) && stored >= lastWrite) return;
				// Claims the path until the wait below ends, so events raised meanwhile are dropped.
				_lastProcessed[path] = DateTime.MaxValue;
			}

			Task.Delay(500).ContinueWith(_ =>
			{
				// Reading the write time after the delay treats writes that finished during the
				// wait as already handled.
				_lastProcessed[path] = File.GetLastWriteTime(path);

				RhinoApp.InvokeOnUiThread(() =>
				{
					try
					{
						// Runs on the UI thread because it shows message boxes.
						CaptureHandler.CheckForNewRdc(path);
					}
					catch
					{
						RhinoApp.WriteLine("❌ Error processing capture file.");
					}
				});
			});
		}
	}
}
