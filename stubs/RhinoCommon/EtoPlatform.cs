// Stand-in for Rhino (RhinoCommon): not Rhino's code. Rhino brings its own Eto platform; this small
// one draws the Eto widgets that the plug-in uses with Windows Forms, on Rhino's UI thread.
using System;
using Eto;
using Eto.Forms;
using WinForms = System.Windows.Forms;

namespace Rhino.UI
{
	internal class EtoPlatform : Platform
	{
		public override string ID => "RhinoStandIn";

		/// <summary>
		/// Only these ten handlers are registered, so any other Eto widget has no handler on this
		/// platform. Eto's full platforms supply handlers for all their widgets.
		/// </summary>
		public EtoPlatform()
		{
			Add<Application.IHandler>(() => new ApplicationHandler());
			Add<MessageBox.IHandler>(() => new MessageBoxHandler());
			Add<Dialog.IHandler>(() => new DialogHandler());
			Add<Panel.IHandler>(() => new PanelHandler());
			Add<TableLayout.IHandler>(() => new TableLayoutHandler());
			Add<Label.IHandler>(() => new LabelHandler());
			Add<TextBox.IHandler>(() => new TextBoxHandler());
			Add<Button.IHandler>(() => new ButtonHandler());
			Add<LinkButton.IHandler>(() => new LinkButtonHandler());
			Add<Screen.IScreensHandler>(() => new ScreensHandler());
		}
	}

	internal class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
	{
		public void Invoke(Action action) => RhinoApp.RunOnUiThread(action);
		public void AsyncInvoke(Action action) => RhinoApp.InvokeOnUiThread(action);
		public void Attach(object context) { }
		/// <summary>
		/// Run throws here because the UI loop is already running. Eto's platforms run the
		/// application's message loop in Run.
		/// </summary>
		public void Run() => throw new NotSupportedException("Rhino runs the UI thread.");
		public void Quit() => throw new NotSupportedException("Rhino closes itself.");
		public bool QuitIsSupported => false;
		public Keys CommonModifier => Keys.Control;
		public Keys AlternateModifier => Keys.Alt;
		public void Open(string url) => System.Diagnostics.Process.Start(url);
		public string BadgeLabel { get; set; }
		public void OnMainFormChanged() { }
		public void Restart() => throw new NotSupportedException();
		public void RunIteration() => WinForms.Application.DoEvents();
		public bool IsActive => true;
		public Theme Theme { get; set; }
	}

	/// <summary>A Windows Forms message box; the button pressed goes back to Eto.</summary>
	public class MessageBoxHandler : MessageBox.IHandler
	{
		public string Text { get; set; }
		public string Caption { get; set; }
		public MessageBoxType Type { get; set; }
		public MessageBoxButtons Buttons { get; set; }
		public MessageBoxDefaultButton DefaultButton { get; set; }

		/// <summary>
		/// The parent and DefaultButton are ignored, so the box has no owner and its first button
		/// is the default. Eto's platforms use both.
		/// </summary>
		public virtual DialogResult ShowDialog(Control parent)
		{
			var icon = Type == MessageBoxType.Question ? WinForms.MessageBoxIcon.Question
				: Type == MessageBoxType.Error ? WinForms.MessageBoxIcon.Error
				: Type == MessageBoxType.Warning ? WinForms.MessageBoxIcon.Warning
				: WinForms.MessageBoxIcon.Information;
			var buttons = (WinForms.MessageBoxButtons)Enum.Parse(typeof(WinForms.MessageBoxButtons), Buttons.ToString());
			var pressed = WinForms.MessageBox.Show(Text, Caption, buttons, icon);
			return (DialogResult)Enum.Parse(typeof(DialogResult), pressed.ToString(), true);
		}
	}
}
