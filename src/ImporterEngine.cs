using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace VallaVel
{
	public static class ImporterEngine
	{
		// Cache por sesión: key = tokenSesión + "::" + path, value = índice del material creado
		private static readonly Dictionary<string, int> TextureCache = new Dictionary<string, int>();
		private static string _sessionToken = string.Empty;
		private static string _sessionName  = string.Empty;
		/// <summary>
		/// Volatile because it is set on the caller's thread and cleared on the import thread.
		/// </summary>
		private static volatile bool _importing = false;

		// RES color mapping — Rhino ARGB colors
		private static readonly Dictionary<string, System.Drawing.Color> ResColors =
			new Dictionary<string, System.Drawing.Color>
			{
				{ "RES0",  System.Drawing.Color.FromArgb(220,  50,  50) },
				{ "RES1",  System.Drawing.Color.FromArgb(220, 140,  50) },
				{ "RES2",  System.Drawing.Color.FromArgb(180, 200,  50) },
				{ "RES3",  System.Drawing.Color.FromArgb( 50, 180,  80) },
				{ "RES4",  System.Drawing.Color.FromArgb( 50, 120, 220) },
				{ "NoRES", System.Drawing.Color.FromArgb(160, 160, 160) },
			};

		// -----------------------------------------------------------------------
		// Punto de entrada
		// -----------------------------------------------------------------------
		public static void ImportFolderAsync(string folder)
		{
			// The check and set are not under a lock, so this only skips calls made while an
			// import is known to be running.
			if (_importing)
			{
				RhinoApp.WriteLine("⚠️ Import already in progress, skipping.");
				return;
			}

			if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
				return;

			var files = Directory.GetFiles(folder, "*.obj");
			if (files.Length == 0) return;

			_importing      = true;
			// Six hex characters from a new GUID make material names differ between sessions of
			// the same folder.
			_sessionToken   = Guid.NewGuid().ToString("N").Substring(0, 6);
			// Separators at the end are trimmed first; otherwise GetFileName would return an empty
			// layer name.
			_sessionName    = Path.GetFileName(
				folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

			TextureCache.Clear();

			// The pipeline runs off the UI thread and sends every document change back through
			// RunOnUiThread.
			var thread = new Thread(() => RunImportPipeline(folder, files))
			{
				IsBackground = true,
				Name = "VallaVel-Importer"
			};
			thread.Start();
		}

		// -----------------------------------------------------------------------
		// Pipeline principal
		// -----------------------------------------------------------------------
		private static void RunImportPipeline(string folder, string[] files)
		{
			try
			{
				RhinoApp.WriteLine($"- Importing {files.Length} file(s) into session '{_sessionName}'...");

				// Crear layers RES en el UI thread antes de arrancar
				RunOnUiThread(() => EnsureResLayers());

				var importedObjects = new List<Guid>();

				// Suspender redraw
				RunOnUiThread(() => RhinoDoc.ActiveDoc.Views.RedrawEnabled = false);

				// Sorted by path so tiles load in name order, grouped by RES prefix.
				foreach (var file in files.OrderBy(f => f))
				{
					List<Guid> newIds = new List<Guid>();
					// RunOnUiThread blocks until the import is done, so newIds is complete when
					// read on the next line.
					RunOnUiThread(() => ImportSingleFile(file, folder, newIds));
					if (newIds.Count > 0)
						importedObjects.AddRange(newIds);
				}

				// Reanudar redraw
				RunOnUiThread(() =>
				{
					RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
					RhinoDoc.ActiveDoc.Views.Redraw();
				});

				// Duplicates are deleted before rotation; ids that were deleted are then skipped,
				// as Find returns null.
				RunOnUiThread(() => DeleteDuplicates());
				RunOnUiThread(() => RotateImported(importedObjects));

				// Summary
				var summary = files
					.GroupBy(f => GetResKey(Path.GetFileNameWithoutExtension(f)))
					.OrderBy(g => g.Key)
					.ToList();

				RhinoApp.WriteLine($"✅ Import complete.");
				RhinoApp.WriteLine($"   Session : {_sessionName}");
				foreach (var g in summary)
					RhinoApp.WriteLine($"   {g.Key}: {g.Count()} tile(s)");
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine("❌ Pipeline error: " + ex.Message);
			}
			finally
			{
				// Runs on success and on failure, so redraw is never left off.
				RunOnUiThread(() =>
				{
					RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
					RhinoDoc.ActiveDoc.Views.Redraw();
				});
				_importing = false;
			}
		}

		// -----------------------------------------------------------------------
		// Layers: crear estructura SESSION/RESx
		// -----------------------------------------------------------------------
		private static void EnsureResLayers()
		{
			var doc = RhinoDoc.ActiveDoc;
			if (doc == null) return;

			// Layer padre de sesión
			EnsureLayer(doc, _sessionName, null, System.Drawing.Color.Empty);

			// Layers hijo por RES
			foreach (var kvp in ResColors)
				EnsureLayer(doc, $"{_sessionName}::{kvp.Key}", _sessionName, kvp.Value);
		}

		/// <summary>
		/// Returns the existing index when the full path exists; a new layer is named after the
		/// last "::" part and is white when no colour is given.
		/// </summary>
		private static int EnsureLayer(RhinoDoc doc, string fullPath, string parentName, System.Drawing.Color color)
		{
			int idx = doc.Layers.FindByFullPath(fullPath, -1);
			if (idx >= 0) return idx;

			var layer = new Layer
			{
				Name  = fullPath.Contains("::") ? fullPath.Split(new[] {"::"}, StringSplitOptions.None).Last() : fullPath,
				Color = color == System.Drawing.Color.Empty ? System.Drawing.Color.White : color
			};

			if (!string.IsNullOrEmpty(parentName))
			{
				int parentIdx = doc.Layers.FindByFullPath(parentName, -1);
				if (parentIdx >= 0)
					layer.ParentLayerId = doc.Layers[parentIdx].Id;
			}

			return doc.Layers.Add(layer);
		}

		// Clasificar archivo OBJ por RES: RES0__000.obj → "RES0"
		private static string GetResKey(string fileNameWithoutExt)
		{
			// Only one digit is read: "RES12__0" maps to RES1, and names of four characters or
			// fewer map to NoRES.
			if (fileNameWithoutExt.StartsWith("RES") && fileNameWithoutExt.Length > 4 && char.IsDigit(fileNameWithoutExt[3]))
				return $"RES{fileNameWithoutExt[3]}";
			return "NoRES";
		}

		// -----------------------------------------------------------------------
		// Import single file: OBJ + PNG material
		// -----------------------------------------------------------------------
		private static void ImportSingleFile(string file, string folder, List<Guid> newIds)
		{
			try
			{
				string baseName   = Path.GetFileNameWithoutExtension(file);
				string texturePath = Path.Combine(folder, baseName + ".png");
				string resKey     = GetResKey(baseName);
				string layerPath  = $"{_sessionName}::{resKey}";

				// Gives -1 if the RES layer is missing, and then objects stay on the current
				// layer.
				int layerIdx = RhinoDoc.ActiveDoc.Layers.FindByFullPath(layerPath, -1);

				// Registrar materiales ANTES de importar para limpiarlos después
				int matCountBefore = RhinoDoc.ActiveDoc.Materials.Count;

				// Only objects added to the active document during the import script are collected
				// as this tile.
				EventHandler<RhinoObjectEventArgs> handler = (s, e) =>
				{
					if (e.TheObject.Document == RhinoDoc.ActiveDoc)
						newIds.Add(e.TheObject.Id);
				};

				RhinoDoc.AddRhinoObject += handler;
				// The path is quoted for the script; the subscription is removed right after
				// because RunScript runs synchronously here.
				RhinoApp.RunScript($"_-Import \"{file}\" _Enter", false);
				RhinoDoc.AddRhinoObject -= handler;

				// Nothing imported: no materials are purged and nothing is assigned.
				if (newIds.Count == 0) return;

				// Limpiar materiales del importador Y crear el nuestro ANTES de tocar las geometrías
				// (así el delete de materiales no afecta los objetos ya asignados)
				PurgeImporterMaterials(matCountBefore);

				int matIndex = File.Exists(texturePath)
					? GetOrCreateMaterial(texturePath, baseName)
					: -1;

				// Assign layer + material to new objects
				foreach (var id in newIds)
				{
					var obj = RhinoDoc.ActiveDoc?.Objects.Find(id);
					if (obj == null) continue;

					if (layerIdx >= 0)
						obj.Attributes.LayerIndex = layerIdx;

					if (matIndex >= 0)
					{
						obj.Attributes.MaterialIndex  = matIndex;
						obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
					}

					obj.CommitChanges();
				}
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine($"Error: {ex.Message}");
			}
		}

		// -----------------------------------------------------------------------
		// UI thread helper
		// -----------------------------------------------------------------------
		private static void RunOnUiThread(Action action)
		{
			// Blocks the calling worker until the UI thread has run the action; errors are written
			// out, never thrown back.
			using var done = new ManualResetEventSlim(false);
			RhinoApp.InvokeOnUiThread(() =>
			{
				try   { action(); }
				catch (Exception ex) { RhinoApp.WriteLine($"UI error: {ex.Message}"); }
				finally { done.Set(); }
			});
			done.Wait();
		}

		// -----------------------------------------------------------------------
		// Limpiar materiales creados por el importador (antes de asignar el nuestro)
		// -----------------------------------------------------------------------
		private static void PurgeImporterMaterials(int countBefore)
		{
			var materials = RhinoDoc.ActiveDoc.Materials;
			// Borrar desde el final hacia countBefore para no invalidar índices
			for (int i = materials.Count - 1; i >= countBefore; i--)
			{
				var mat = materials[i];
				if (mat != null && !mat.IsDeleted)
					materials.DeleteAt(i);
			}
		}

		// -----------------------------------------------------------------------
		// Material por sesión + textura (cada sesión usa su token propio)
		// -----------------------------------------------------------------------
		private static int GetOrCreateMaterial(string texturePath, string baseName)
		{
			// Key incluye el token de sesión — solo se reutilizan texturas de la MISMA sesión
			string cacheKey = $"{_sessionToken}::{texturePath}";
			// One material per texture path within a session.
			if (TextureCache.TryGetValue(cacheKey, out int cached))
				return cached;

			// Nombre de material con token de sesión para que sea único en el documento
			string matName = $"{_sessionToken}_{baseName}";

			var material = new Material
			{
				Name           = matName,
				DiffuseColor   = System.Drawing.Color.White
			};
			material.SetBitmapTexture(texturePath);

			int matIndex = RhinoDoc.ActiveDoc.Materials.Add(material);
			TextureCache[cacheKey] = matIndex;
			return matIndex;
		}

		// -----------------------------------------------------------------------
		// Delete duplicates (SelDup)
		// -----------------------------------------------------------------------
		private static void DeleteDuplicates()
		{
			// SelDup works on the whole document, so duplicates from earlier imports are deleted
			// too. The selection is cleared first, so only the duplicates are selected and deleted.
			RhinoDoc.ActiveDoc?.Objects.UnselectAll();
			RhinoApp.RunScript("_SelDup", false);
			var selected = RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false)?.ToList();
			if (selected == null || !selected.Any()) return;

			foreach (var obj in selected)
				RhinoDoc.ActiveDoc.Objects.Delete(new ObjRef(obj), true);
		}

		// -----------------------------------------------------------------------
		// Rotate imported objects 180° around X
		// -----------------------------------------------------------------------
		private static void RotateImported(List<Guid> objects)
		{
			if (objects.Count == 0) return;

			// A half-turn about the world X axis through the origin, so Y and Z change sign.
			var rotation = Transform.Rotation(Math.PI, Vector3d.XAxis, Point3d.Origin);

			foreach (var id in objects)
			{
				var obj = RhinoDoc.ActiveDoc?.Objects.Find(id);
				if (obj == null) continue;
				RhinoDoc.ActiveDoc.Objects.Transform(id, rotation, true);
			}
		}
	}
}
