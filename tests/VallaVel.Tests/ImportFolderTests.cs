/*
 * Imports temp folders of hand-written OBJ and PNG tiles through ImporterEngine.ImportFolderAsync,
 * then checks the active document. The import should leave a parent layer named after the folder,
 * with a child per RES level and a NoRES child. It should also give each tile a texture material
 * and drop duplicate tiles. The import runs on the UI thread, and the tests wait on its console
 * output.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Xunit;

namespace VallaVel.Tests
{
	public class ImportFolderTests
	{
		/// <summary>
		/// The import is only queued on the UI thread; callers wait on console output, not on the
		/// returned task.
		/// </summary>
		private static void ImportOnUiThread(string folder) =>
			RhinoApp.InvokeOnUiThread(new Action(() => ImporterEngine.ImportFolderAsync(folder)));

		[Fact]
		public void ImportsTilesOnResLayersWithTexturesAndDropsDuplicates()
		{
			Host.Ensure();
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tiles" + Guid.NewGuid().ToString("N"))).FullName;
			string name = Path.GetFileName(folder);
			// RES1__000 and RES1__001 share this mesh, so the second is a duplicate that the check
			// on two RES0/RES1 tiles expects to be dropped.
			const string mesh = "v 3 4 5\nv 6 4 5\nv 3 7 9\nf 1 2 3\n";
			// The objmat names from usemtl lines are expected to end as deleted materials,
			// replaced by per-tile ones.
			File.WriteAllText(Path.Combine(folder, "RES0__000.obj"), "usemtl objmat0\nv 1 2 3\nv 2 2 3\nv 1 3 4\nf 1 2 3\n");
			File.WriteAllText(Path.Combine(folder, "RES1__000.obj"), "usemtl objmat1\n" + mesh);
			File.WriteAllText(Path.Combine(folder, "RES1__001.obj"), mesh);
			// The last tile, which the import leaves selected, is no duplicate.
			File.WriteAllText(Path.Combine(folder, "RES2__000.obj"), "v 0 0 1\nv 1 0 1\nv 0 1 1\nf 1 2 3\n");
			// Only the PNG signature bytes are written; the test checks the texture path, not the
			// image.
			File.WriteAllBytes(Path.Combine(folder, "RES0__000.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
			File.WriteAllBytes(Path.Combine(folder, "RES1__000.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });

			int mark = Host.Output.Length;
			ImportOnUiThread(folder);
			// RES2 is the last level, so its count line means every level has been reported.
			string output = Host.WaitFor(mark, "RES2: 1 tile(s)");

			Assert.Contains("✅ Import complete.", output);
			Assert.Contains("RES0: 1 tile(s)", output);
			var doc = RhinoDoc.ActiveDoc;
			Assert.True(doc.Layers.FindByFullPath(name, -1) >= 0);
			int res0 = doc.Layers.FindByFullPath(name + "::RES0", -1);
			int res1 = doc.Layers.FindByFullPath(name + "::RES1", -1);
			// Each RES level gets its own layer colour, here red for RES0 and orange for RES1.
			Assert.Equal(Color.FromArgb(220, 50, 50).ToArgb(), doc.Layers[res0].Color.ToArgb());
			Assert.Equal(Color.FromArgb(220, 140, 50).ToArgb(), doc.Layers[res1].Color.ToArgb());
			// NoRES is created even though no tile here lacks a RES prefix.
			Assert.True(doc.Layers.FindByFullPath(name + "::NoRES", -1) >= 0);
			Assert.Single(doc.Objects, o => o.Attributes.LayerIndex == doc.Layers.FindByFullPath(name + "::RES2", -1));

			var tiles = doc.Objects.Where(o => o.Attributes.LayerIndex == res0 || o.Attributes.LayerIndex == res1).ToList();
			Assert.Equal(2, tiles.Count);
			foreach (var (layer, tile) in new[] { (res0, "RES0__000"), (res1, "RES1__000") })
			{
				var material = doc.Materials[tiles.Single(o => o.Attributes.LayerIndex == layer).Attributes.MaterialIndex];
				// The expected name is six lowercase hex characters, an underscore and the tile
				// name; the texture is the PNG beside the OBJ.
				Assert.Matches("^[0-9a-f]{6}_" + tile + "$", material.Name);
				Assert.Equal(Path.Combine(folder, tile + ".png"), material.BitmapTexture);
				Assert.False(material.IsDeleted);
			}
			Assert.All(Enumerable.Range(0, doc.Materials.Count).Select(i => doc.Materials[i]).Where(m => m.Name.StartsWith("objmat")),
				m => Assert.True(m.IsDeleted));

			// The third vertex, written as 1 3 4, is expected back as 1 -3 -4, with Y and Z
			// negated, checked to nine decimals.
			var turned = tiles.Single(o => o.Attributes.LayerIndex == res0).Geometry.Vertices[2];
			Assert.Equal(1, turned.X, 9);
			Assert.Equal(-3, turned.Y, 9);
			Assert.Equal(-4, turned.Z, 9);
		}

		[Fact]
		public void FolderWithoutObjFilesImportsNothing()
		{
			Host.Ensure();
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "empty" + Guid.NewGuid().ToString("N"))).FullName;
			int objects = RhinoDoc.ActiveDoc.Objects.Count();
			int mark = Host.Output.Length;

			ImportOnUiThread(folder);
			RhinoApp.RunScript("", false);

			Assert.Equal(objects, RhinoDoc.ActiveDoc.Objects.Count());
			// An empty folder must create no parent layer and print no "Importing" line.
			Assert.Equal(-1, RhinoDoc.ActiveDoc.Layers.FindByFullPath(Path.GetFileName(folder), -1));
			Assert.DoesNotContain("Importing", Host.Output.Substring(mark));
		}
	}
}
