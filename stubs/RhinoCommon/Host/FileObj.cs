// Part of the stand-in for Rhino (RhinoCommon): the OBJ reader behind RhinoDoc.Import.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO {
    /// <summary>Reads OBJ text into a document. "v x y z" a vertex; "f" a planar polygon (1-based or negative indices,
    /// "i/j/k" forms allowed); "l" a polyline (a PolylineCurve object); "o name" names what follows; "g rest of line" is
    /// the full layer path of what follows (created when missing). The faces between two "o" or "g" lines become one
    /// Brep: CreatePlanarBreps per polygon, JoinBreps, MergeCoplanarFaces. Other statements are skipped.</summary>
    public static partial class FileObj {
        public static bool Read(string filename, RhinoDoc doc) {
            var vertices = new List<Point3d>();
            var faces = new List<Curve>();
            var attrs = new ObjectAttributes();
            double tol = doc.ModelAbsoluteTolerance;
            int lineNo = 0;

            // Polygon faces are turned into planar, joined Breps here, whereas Rhino's own OBJ
            // import brings faces in as polygon meshes by default.
            void FlushFaces() {
                if (faces.Count == 0) return;
                var pieces = faces.SelectMany(f => Brep.CreatePlanarBreps(new[] { f }, tol) ?? new Brep[0]).ToList();
                if (pieces.Count < faces.Count) RhinoApp.WriteLine($"{filename}: {faces.Count - pieces.Count} faces of \"{attrs.Name}\" are not planar polygons");
                foreach (Brep b in Brep.JoinBreps(pieces, tol) ?? new Brep[0]) {
                    b.MergeCoplanarFaces(tol);
                    doc.Objects.AddBrep(b, attrs);
                }
                faces.Clear();
            }

            List<Point3d> Points(string[] words) {
                var pts = new List<Point3d>();
                foreach (string w in words.Skip(1)) {
                    string head = w.Split('/')[0];
                    if (!int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) throw Bad($"\"{w}\" is not a vertex index");
                    int k = i < 0 ? vertices.Count + i : i - 1;
                    if (i == 0 || k < 0 || k >= vertices.Count) throw Bad($"vertex {i} is not defined");
                    pts.Add(vertices[k]);
                }
                return pts;
            }

            Exception Bad(string why) => new FormatException($"{filename}:{lineNo}: {why}");

            try {
                foreach (string raw in File.ReadLines(filename)) {
                    lineNo++;
                    string line = raw.Trim();
                    int hash = line.IndexOf('#');
                    if (hash >= 0) line = line.Substring(0, hash).Trim();
                    if (line.Length == 0) continue;
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    string rest = line.Substring(words[0].Length).Trim();
                    switch (words[0]) {
                        case "v":
                            double[] c = words.Skip(1).Take(3).Select(w => double.Parse(w, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                            if (c.Length < 3) throw Bad("a vertex needs x y z");
                            vertices.Add(new Point3d(c[0], c[1], c[2]));
                            break;
                        case "f":
                            List<Point3d> poly = Points(words);
                            if (poly.Count < 3) throw Bad("a face needs 3 vertices");
                            poly.Add(poly[0]);
                            faces.Add(new PolylineCurve(poly));
                            break;
                        case "l":
                            List<Point3d> pl = Points(words);
                            if (pl.Count < 2) throw Bad("a line needs 2 vertices");
                            doc.Objects.AddCurve(new PolylineCurve(pl), attrs);
                            break;
                        case "o":
                            FlushFaces();
                            attrs = attrs.Duplicate();
                            attrs.Name = rest.Length == 0 ? null : rest;
                            break;
                        case "g":
                            FlushFaces();
                            attrs = attrs.Duplicate();
                            attrs.LayerIndex = rest.Length == 0 ? 0 : EnsureLayer(doc, rest);
                            break;
                    }
                }
                FlushFaces();
                return true;
            } catch (Exception e) when (e is FormatException || e is IOException) {
                RhinoApp.WriteLine($"Import failed: {e.Message}");
                return false;
            }
        }

        /// <summary>The index of the layer with this full path, created (with its missing parents) when absent.</summary>
        static int EnsureLayer(RhinoDoc doc, string fullPath) {
            int index = -1;
            string path = null;
            foreach (string name in fullPath.Split(new[] { "::" }, StringSplitOptions.None).Select(n => n.Trim())) {
                Guid parent = index < 0 ? Guid.Empty : doc.Layers[index].Id;
                path = path == null ? name : path + "::" + name;
                int found = doc.Layers.FindByFullPath(path, -1);
                index = found >= 0 ? found : doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent });
                if (index < 0) throw new FormatException($"cannot make layer \"{path}\"");
            }
            return index;
        }
    }
}
