// Stand-in for Rhino (RhinoCommon): not Rhino's code. It holds only the members that the plug-in
// calls, plus Start, LoadPlugIn and Exit, which do the host's own part.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
	public static class RhinoApp
	{
		private static System.Windows.Forms.Control _ui;
		private static Thread _uiThread;

		public static event EventHandler Closing;

		public static void WriteLine(string message) => Console.WriteLine(message);

		/// <summary>
		/// Runs the delegate on the UI thread: at once when already there, else queued; dropped once
		/// Rhino has closed.
		/// </summary>
		public static void InvokeOnUiThread(Delegate method, params object[] args)
		{
			if (_uiThread == null) return;
			if (Thread.CurrentThread == _uiThread) method.DynamicInvoke(args);
			else _ui.BeginInvoke(method, args);
		}

		/// <summary>Runs the action on the UI thread and waits for it.</summary>
		internal static void RunOnUiThread(Action action)
		{
			if (Thread.CurrentThread == _uiThread) action();
			else _ui.Invoke(action);
		}

		/// <summary>
		/// Runs a plug-in command by its English name (any case), `_-Import "file" _Enter` or
		/// `_SelDup` on the UI thread, and waits for it.
		/// </summary>
		public static bool RunScript(string script, bool echo)
		{
			if (Thread.CurrentThread != _uiThread)
				return (bool)_ui.Invoke(new Func<bool>(() => RunScript(script, echo)));

			script = script.Trim();
			var import = Regex.Match(script, "^_-Import\\s+\"([^\"]+)\"\\s+_Enter$", RegexOptions.IgnoreCase);
			if (import.Success)
				return RhinoDoc.ActiveDoc.ImportObj(import.Groups[1].Value);
			if (script.Equals("_SelDup", StringComparison.OrdinalIgnoreCase))
			{
				RhinoDoc.ActiveDoc.Objects.SelectDuplicates();
				return true;
			}
			if (script.Length == 0) return true;

			var command = Command.Loaded.FirstOrDefault(c => c.EnglishName.Equals(script, StringComparison.OrdinalIgnoreCase));
			if (command == null)
			{
				WriteLine("Unknown command: " + script);
				return false;
			}
			return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
		}

		/// <summary>
		/// Host: starts the UI thread, a Windows Forms message loop with Rhino's Eto application
		/// attached, and a new document.
		/// </summary>
		public static void Start()
		{
			if (_uiThread != null) return;
			using var ready = new ManualResetEventSlim(false);
			_uiThread = new Thread(() =>
			{
				_ui = new System.Windows.Forms.Control();
				_ui.CreateControl();
				_ = _ui.Handle;
				if (Eto.Forms.Application.Instance == null)
					new Eto.Forms.Application(new Rhino.UI.EtoPlatform()).Attach();
				ready.Set();
				System.Windows.Forms.Application.Run();
			}) { IsBackground = true, Name = "Rhino UI" };
			_uiThread.SetApartmentState(ApartmentState.STA);
			_uiThread.Start();
			ready.Wait();
			if (RhinoDoc.ActiveDoc == null) RhinoDoc.ActiveDoc = new RhinoDoc();
		}

		/// <summary>
		/// Host: loads a plug-in as Rhino does: its PlugIn subclass first, then one instance of each
		/// Command subclass.
		/// </summary>
		public static void LoadPlugIn(string assemblyPath)
		{
			var types = Assembly.LoadFrom(assemblyPath).GetTypes().Where(t => !t.IsAbstract).ToList();
			RunOnUiThread(() =>
			{
				foreach (var type in types.Where(t => typeof(PlugIn).IsAssignableFrom(t)))
					Activator.CreateInstance(type);
				foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
					Command.Loaded.Add((Command)Activator.CreateInstance(type));
			});
		}

		/// <summary>Host: raises Closing on the UI thread, then ends the UI thread.</summary>
		public static void Exit()
		{
			if (_uiThread == null) return;
			RunOnUiThread(() =>
			{
				Closing?.Invoke(null, EventArgs.Empty);
				System.Windows.Forms.Application.ExitThread();
			});
			_uiThread.Join();
			_uiThread = null;
		}
	}
}

namespace Rhino.PlugIns
{
	public abstract class PlugIn
	{
	}
}

namespace Rhino.Commands
{
	public enum Result { Success, Cancel, Nothing, Failure }

	public enum RunMode { Interactive, Scripted }

	public abstract class Command
	{
		internal static readonly System.Collections.Generic.List<Command> Loaded = new System.Collections.Generic.List<Command>();

		public abstract string EnglishName { get; }

		protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

		internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
	}
}
