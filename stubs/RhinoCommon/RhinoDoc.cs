// Stand-in for Rhino (RhinoCommon): not Rhino's code. The document, its tables and its objects,
// with only the members that the plug-in calls; ImportObj does the part of Rhino's OBJ import that
// the plug-in relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
	public class RhinoDoc
	{
		public static RhinoDoc ActiveDoc { get; internal set; }

		public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;

		public ViewTable Views { get; } = new ViewTable();
		public LayerTable Layers { get; } = new LayerTable();
		public MaterialTable Materials { get; } = new MaterialTable();
		public ObjectTable Objects { get; }

		internal RhinoDoc() => Objects = new ObjectTable(this);

		internal static void OnAddRhinoObject(RhinoObject obj) =>
			AddRhinoObject?.Invoke(null, new RhinoObjectEventArgs(obj));

		/// <summary>
		/// Reads the v and f lines of an OBJ file into one mesh object, and adds a material for
		/// each usemtl line.
		/// </summary>
		internal bool ImportObj(string path)
		{
			if (!File.Exists(path))
			{
				RhinoApp.WriteLine("File not found: " + path);
				return false;
			}
			var mesh = new Mesh();
			// Only vertices, faces and material names are read. Normals, texture coordinates,
			// groups and the .mtl file are skipped, so each material has only its name, whereas
			// Rhino's OBJ import reads the colours and textures from the .mtl file.
			foreach (var line in File.ReadLines(path))
			{
				var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 2) continue;
				if (parts[0] == "v" && parts.Length >= 4)
					mesh.Vertices.Add(new Point3d(Number(parts[1]), Number(parts[2]), Number(parts[3])));
				else if (parts[0] == "f")
					mesh.Faces.Add(parts.Skip(1)
						.Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture))
						.Select(i => i < 0 ? mesh.Vertices.Count + i : i - 1).ToArray());
				else if (parts[0] == "usemtl")
					Materials.Add(new Material { Name = parts[1] });
			}
			// As in Rhino, the import leaves its objects, and only them, selected.
			Objects.UnselectAll();
			Objects.Add(mesh);
			return true;
		}

		private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
	}
}

namespace Rhino.DocObjects.Tables
{
	public class ViewTable
	{
		public bool RedrawEnabled { get; set; } = true;

		/// <summary>
		/// Redraw does nothing here, and RedrawEnabled is only stored. In Rhino, Redraw refreshes
		/// the viewports.
		/// </summary>
		public void Redraw() { }
	}

	public class LayerTable
	{
		private readonly List<Layer> _layers = new List<Layer>();

		public Layer this[int index] => _layers[index];

		public int Add(Layer layer)
		{
			layer.Table = this;
			_layers.Add(layer);
			return _layers.Count - 1;
		}

		public int FindByFullPath(string layerPath, int notFoundReturnValue)
		{
			int index = _layers.FindIndex(l => l.FullPath.Equals(layerPath, StringComparison.OrdinalIgnoreCase));
			return index >= 0 ? index : notFoundReturnValue;
		}

		internal Layer FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id);
	}

	/// <summary>A deleted material keeps its index, as in Rhino.</summary>
	public class MaterialTable
	{
		private readonly List<Material> _materials = new List<Material>();

		public int Count => _materials.Count;

		public Material this[int index] => _materials[index];

		public int Add(Material material)
		{
			_materials.Add(material);
			return _materials.Count - 1;
		}

		public bool DeleteAt(int materialIndex)
		{
			_materials[materialIndex].IsDeleted = true;
			return true;
		}
	}

	public class ObjectTable : IEnumerable<RhinoObject>
	{
		private readonly RhinoDoc _doc;
		private readonly List<RhinoObject> _objects = new List<RhinoObject>();

		internal ObjectTable(RhinoDoc doc) => _doc = doc;

		internal void Add(Mesh mesh)
		{
			var obj = new RhinoObject(_doc, mesh) { IsSelected = true };
			_objects.Add(obj);
			RhinoDoc.OnAddRhinoObject(obj);
		}

		public RhinoObject Find(Guid objectId) => _objects.FirstOrDefault(o => o.Id == objectId);

		public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
			_objects.Where(o => o.IsSelected).ToList();

		public void UnselectAll() => _objects.ForEach(o => o.IsSelected = false);

		public bool Delete(ObjRef objref, bool quiet) => _objects.RemoveAll(o => o.Id == objref.ObjectId) > 0;

		/// <summary>
		/// The object is transformed in place, and its own id is returned whatever deleteOriginal
		/// is. In Rhino, a false deleteOriginal adds a transformed copy with a new id.
		/// </summary>
		public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
		{
			var obj = Find(objectId);
			if (obj == null) return Guid.Empty;
			obj.Geometry.Transform(xform);
			return obj.Id;
		}

		/// <summary>What _SelDup does: selects each object whose geometry repeats an earlier one's.</summary>
		internal void SelectDuplicates()
		{
			for (int i = 0; i < _objects.Count; i++)
				if (_objects.Take(i).Any(o => o.Geometry.SameAs(_objects[i].Geometry)))
					_objects[i].IsSelected = true;
		}

		public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Rhino.DocObjects
{
	public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }

	public class Layer
	{
		internal LayerTable Table;

		public Guid Id { get; } = Guid.NewGuid();
		public string Name { get; set; }
		public Color Color { get; set; } = Color.Black;
		public Guid ParentLayerId { get; set; }

		public string FullPath
		{
			get
			{
				var parent = Table?.FindId(ParentLayerId);
				return parent == null ? Name : parent.FullPath + "::" + Name;
			}
		}
	}

	public class Material
	{
		public string Name { get; set; }
		public Color DiffuseColor { get; set; }
		public bool IsDeleted { get; internal set; }
		/// <summary>The file that SetBitmapTexture gave.</summary>
		public string BitmapTexture { get; private set; }

		public bool SetBitmapTexture(string filename)
		{
			BitmapTexture = filename;
			return true;
		}
	}

	public class ObjectAttributes
	{
		public int LayerIndex { get; set; }
		public int MaterialIndex { get; set; } = -1;
		public ObjectMaterialSource MaterialSource { get; set; }
	}

	public class RhinoObject
	{
		internal RhinoObject(RhinoDoc doc, Mesh geometry)
		{
			Document = doc;
			Geometry = geometry;
		}

		public Guid Id { get; } = Guid.NewGuid();
		public RhinoDoc Document { get; }
		public Mesh Geometry { get; }
		public ObjectAttributes Attributes { get; } = new ObjectAttributes();
		public bool IsSelected { get; internal set; }

		/// <summary>
		/// Changes to Attributes take effect at once here, and CommitChanges does nothing. In
		/// Rhino, edits to an object's attributes reach the document only when CommitChanges is
		/// called.
		/// </summary>
		public bool CommitChanges() => true;
	}

	public class ObjRef
	{
		public ObjRef(RhinoObject rhinoObject) => ObjectId = rhinoObject.Id;

		public Guid ObjectId { get; }
	}

	public class RhinoObjectEventArgs : EventArgs
	{
		internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;

		public RhinoObject TheObject { get; }
	}
}
