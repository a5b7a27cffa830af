// Stand-in for Rhino (RhinoCommon): not Rhino's code. The few geometry types that the plug-in
// and the stand-in's OBJ import use.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
	/// <summary>
	/// X, Y and Z are read-only here, and there are no arithmetic operators. In RhinoCommon, the
	/// coordinates of Point3d can be set and the struct has operators.
	/// </summary>
	public struct Point3d
	{
		public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

		public double X { get; }
		public double Y { get; }
		public double Z { get; }

		public static Point3d Origin => new Point3d(0, 0, 0);
	}

	public struct Vector3d
	{
		public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

		public double X { get; }
		public double Y { get; }
		public double Z { get; }

		public static Vector3d XAxis => new Vector3d(1, 0, 0);
	}

	/// <summary>A 4x4 affine transformation.</summary>
	public struct Transform
	{
		private double[,] _m;

		/// <summary>A rotation by angleRadians about the axis through the centre (Rodrigues' formula).</summary>
		public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
		{
			double length = Math.Sqrt(rotationAxis.X * rotationAxis.X + rotationAxis.Y * rotationAxis.Y + rotationAxis.Z * rotationAxis.Z);
			double x = rotationAxis.X / length, y = rotationAxis.Y / length, z = rotationAxis.Z / length;
			double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
			var r = new double[,]
			{
				{ t * x * x + c,     t * x * y - s * z, t * x * z + s * y },
				{ t * x * y + s * z, t * y * y + c,     t * y * z - s * x },
				{ t * x * z - s * y, t * y * z + s * x, t * z * z + c     },
			};
			var m = new double[4, 4];
			var p = new[] { rotationCenter.X, rotationCenter.Y, rotationCenter.Z };
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++) m[i, j] = r[i, j];
				m[i, 3] = p[i] - (r[i, 0] * p[0] + r[i, 1] * p[1] + r[i, 2] * p[2]);
			}
			m[3, 3] = 1;
			return new Transform { _m = m };
		}

		internal Point3d Apply(Point3d p) => new Point3d(
			_m[0, 0] * p.X + _m[0, 1] * p.Y + _m[0, 2] * p.Z + _m[0, 3],
			_m[1, 0] * p.X + _m[1, 1] * p.Y + _m[1, 2] * p.Z + _m[1, 3],
			_m[2, 0] * p.X + _m[2, 1] * p.Y + _m[2, 2] * p.Z + _m[2, 3]);
	}

	/// <summary>
	/// Faces are plain index arrays of any length, not RhinoCommon's MeshFaceList of triangle and
	/// quad faces, and Transform always returns true.
	/// </summary>
	public class Mesh
	{
		public Point3dList Vertices { get; } = new Point3dList();
		public List<int[]> Faces { get; } = new List<int[]>();

		public bool Transform(Transform xform)
		{
			for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform.Apply(Vertices[i]);
			return true;
		}

		internal bool SameAs(Mesh other) =>
			Vertices.SequenceEqual(other.Vertices) &&
			Faces.Count == other.Faces.Count &&
			Faces.Zip(other.Faces, (a, b) => a.SequenceEqual(b)).All(same => same);
	}
}

namespace Rhino.Collections
{
	public class Point3dList : List<Rhino.Geometry.Point3d>
	{
	}
}
