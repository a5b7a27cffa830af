/*
 * Loads the plug-in and its two commands through Host. With main/main.exe moved aside, the command
 * called by its lowercase name is expected to fail at once with the reinstall message.
 */
using System.IO;
using Rhino;
using Xunit;

namespace VallaVel.Tests
{
	public class LoadTests
	{
		[Fact]
		public void LoadsThePluginAndItsCommandsFoundByNameInAnyCase()
		{
			Host.Ensure();
			Assert.NotNull(VallaVelPlugin.Instance);
			Assert.NotNull(VallaVelCommand.Instance);
			Assert.NotNull(VallaVelImportCommand.Instance);

			// Without the helper beside the plug-in the command stops at once.
			string mainExe = Path.Combine(Path.GetDirectoryName(typeof(VallaVelPlugin).Assembly.Location), "main", "main.exe");
			// The helper is renamed rather than deleted, and the finally block puts it back so
			// later tests can start it.
			if (File.Exists(mainExe)) File.Move(mainExe, mainExe + ".away");
			try
			{
				int mark = Host.Output.Length;
				Assert.False(RhinoApp.RunScript("vallavel", true));
				Assert.Contains("❌ some files are not found, please reinstall the plugin again", Host.Output.Substring(mark));
			}
			finally
			{
				if (File.Exists(mainExe + ".away")) File.Move(mainExe + ".away", mainExe);
			}
		}
	}
}
