/*
 * Implements VallaVelImportFolder. It lets the user pick a folder of exported .obj files in a
 * Windows Forms folder dialog and hands it to the import engine, which loads it on its own thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;

namespace VallaVel
{
    public class VallaVelImportCommand : Command
    {
        public static VallaVelImportCommand Instance { get; private set; }

        public VallaVelImportCommand()
        {
            Instance = this;
        }

        public override string EnglishName => "VallaVelImportFolder";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                RhinoApp.WriteLine("📁 Select the folder containing the exported .obj files...");

                // Stays null when the dialog is cancelled, which the check below reports as
                // Cancel.
                string? exportedFilesFolder = null;

                using (var folderDialog = new FolderBrowserDialog())
                {
                    folderDialog.Description = "Select the folder containing the exported .obj files";
                    folderDialog.ShowNewFolderButton = false;

                    if (folderDialog.ShowDialog() == DialogResult.OK)
                    {
                        exportedFilesFolder = folderDialog.SelectedPath;
                    }
                }

                if (string.IsNullOrWhiteSpace(exportedFilesFolder) || !Directory.Exists(exportedFilesFolder))
                {
                    RhinoApp.WriteLine("Folder not selected.");
                    return Result.Cancel;
                }

                // Returns right after the engine starts or skips the import. Progress and results
                // go to the command line.
                ImporterEngine.ImportFolderAsync(exportedFilesFolder);
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("❌ Import command error: " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
