// Stand-in for Rhino (RhinoCommon): not Rhino's code. Rhino's Eto side.
namespace Rhino.UI
{
	public static class RhinoEtoApp
	{
		/// <summary>The owner for the plug-in's dialogs.</summary>
		public static Eto.Forms.Window MainWindow { get; internal set; }
	}
}
