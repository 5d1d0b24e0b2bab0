// Part of the stand-in for Rhino (RhinoCommon): the command line (prompts answered by lines of standard input), the display pipeline and the save dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input {
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Point = 7, Object = 12 }

    /// <summary>The command line: a prompt printed like Rhino's, answered by the next line of standard input.</summary>
    internal static class CommandLineReader {
        /// <summary>The trimmed answer, or null at end of input (Escape). The answer is echoed, as Rhino's command
        /// history shows it.</summary>
        internal static string Ask(string prompt) {
            Console.Out.Write(prompt + " ");
            string line = Console.In.ReadLine();
            Console.Out.WriteLine(line ?? "(end of input: Escape)");
            return line?.Trim();
        }

        internal static string Format(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    public static partial class RhinoGet {
        /// <summary>Asks for a number: a blank line keeps outputNumber; a word that is not a number, or a number outside
        /// [lowerLimit, upperLimit], is reported and asked again; end of input cancels.</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit) {
            while (true) {
                string line = CommandLineReader.Ask($"{prompt} <{CommandLineReader.Format(outputNumber)}>:");
                if (line == null) return Result.Cancel;
                if (line.Length == 0) return Result.Success;
                if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.IsNaN(v) || double.IsInfinity(v))
                    RhinoApp.WriteLine($"\"{line}\" is not a number.");
                else if (v < lowerLimit) RhinoApp.WriteLine($"Number must be greater than or equal to {CommandLineReader.Format(lowerLimit)}.");
                else if (v > upperLimit) RhinoApp.WriteLine($"Number must be less than or equal to {CommandLineReader.Format(upperLimit)}.");
                else { outputNumber = v; return Result.Success; }
            }
        }
    }
}

namespace Rhino.Input.Custom {
    /// <summary>What the getters share: the prompt and the outcome.</summary>
    public abstract partial class GetBaseClass {
        internal string Prompt = "";
        internal GetResult Outcome = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) { Prompt = prompt ?? ""; }

        /// <summary>Success unless the get was cancelled or got nothing.</summary>
        public Result CommandResult() => Outcome switch {
            GetResult.Cancel => Result.Cancel, GetResult.Nothing => Result.Nothing, GetResult.NoResult => Result.Failure, _ => Result.Success
        };
    }

    public partial class CommandLineOption {
        internal CommandLineOption(string englishName) { EnglishName = englishName; }
        public string EnglishName { get; }
    }

    /// <summary>Asks for one of a set of options ("Debug output &lt;off&gt; ( off clipboard file ):"). A unique beginning
    /// of an option's name picks it; an unknown word is reported and asked again; blank: Nothing when accepted, else
    /// Cancel; end of input: Cancel.</summary>
    public partial class GetOption : GetBaseClass {
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        string defaultString;
        bool acceptNothing;
        CommandLineOption chosen;

        public void SetDefaultString(string defaultValue) { defaultString = defaultValue; }
        public void AcceptNothing(bool enable) { acceptNothing = enable; }

        /// <summary>Adds an option and returns its index (from 1, as Rhino numbers them).</summary>
        public int AddOption(string englishName) {
            options.Add(new CommandLineOption(englishName));
            return options.Count;
        }

        /// <summary>The option picked by the last Get(), or null.</summary>
        public CommandLineOption Option() => chosen;

        public GetResult Get() {
            chosen = null;
            string prompt = Prompt + (defaultString != null ? $" <{defaultString}>" : "")
                + (options.Count > 0 ? " ( " + string.Join(" ", options.Select(o => o.EnglishName)) + " )" : "") + ":";
            while (true) {
                string line = CommandLineReader.Ask(prompt);
                if (line == null) return Outcome = GetResult.Cancel;
                if (line.Length == 0) return Outcome = acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                CommandLineOption[] hits = options.Where(o => string.Equals(o.EnglishName, line, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (hits.Length == 0) hits = options.Where(o => o.EnglishName.StartsWith(line, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (hits.Length == 1) { chosen = hits[0]; return Outcome = GetResult.Option; }
                RhinoApp.WriteLine($"Unknown option \"{line}\": type one of {string.Join(", ", options.Select(o => o.EnglishName))}.");
            }
        }
    }

    /// <summary>Picks a face of a brep in the document. Prints the faces it can pick (object name, face index, centroid,
    /// normal) and reads "[object name] face-index" (no name: the first brep; a name alone picks the whole object). A
    /// wrong answer is reported and asked again; blank or end of input cancels. The selection settings are kept only.</summary>
    public partial class GetObject : GetBaseClass {
        readonly List<ObjRef> picked = new List<ObjRef>();

        public ObjectType GeometryFilter { get; set; }
        public bool SubObjectSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        /// <summary>
        /// In Rhino this turns preselection on or off; here both arguments are ignored, and Get
        /// never looks at objects selected beforehand.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }

        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => picked[index];

        public GetResult Get() {
            picked.Clear();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            List<RhinoObject> breps = doc == null ? new List<RhinoObject>() : doc.Objects.Where(o => o.Geometry is Brep && !o.IsHidden).ToList();
            RhinoApp.WriteLine(breps.Count == 0 ? "No faces to pick." : "Faces you can pick (type [object name] face-index):");
            foreach (RhinoObject o in breps) {
                var brep = (Brep)o.Geometry;
                for (int i = 0; i < brep.Faces.Count; i++) RhinoApp.WriteLine($"  {o.Attributes.Name ?? "(unnamed)"} {i}: {Describe(brep.Faces[i])}");
            }
            while (true) {
                string line = CommandLineReader.Ask(Prompt + ":");
                if (string.IsNullOrEmpty(line)) return Outcome = GetResult.Cancel;
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                bool hasIndex = int.TryParse(words[words.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int face);
                string name = string.Join(" ", hasIndex ? words.Take(words.Length - 1) : words);
                RhinoObject obj = name.Length == 0 ? breps.FirstOrDefault() : Named(breps, name);
                if (obj == null && hasIndex && Named(breps, line) != null) { obj = Named(breps, line); hasIndex = false; name = line; }
                if (obj == null) { RhinoApp.WriteLine(name.Length == 0 ? "There is no brep to pick." : $"No brep named \"{name}\"."); continue; }
                int count = ((Brep)obj.Geometry).Faces.Count;
                if (hasIndex && (face < 0 || face >= count)) { RhinoApp.WriteLine($"No face {face}: the faces are 0 to {count - 1}."); continue; }
                picked.Add(new ObjRef(obj, hasIndex ? face : -1));
                return Outcome = GetResult.Object;
            }
        }

        static RhinoObject Named(List<RhinoObject> objs, string name) =>
            objs.FirstOrDefault(o => string.Equals(o.Attributes.Name, name, StringComparison.OrdinalIgnoreCase));

        static string Describe(BrepFace face) {
            AreaMassProperties amp = AreaMassProperties.Compute(face);
            if (amp == null) return "(no area)";
            Point3d c = amp.Centroid;
            string n = face.ClosestPoint(c, out double u, out double v) ? Xyz(face.NormalAt(u, v)) : "?";
            return $"centroid {Xyz(c)} normal {n}";
        }

        static string Xyz(Point3d p) => FormattableString.Invariant($"({p.X:F4}, {p.Y:F4}, {p.Z:F4})");
        static string Xyz(Vector3d p) => FormattableString.Invariant($"({p.X:F4}, {p.Y:F4}, {p.Z:F4})");
    }

    /// <summary>Asks for a point typed "x,y,z" (or "x,y": z = 0); blank or end of input cancels; anything else is reported
    /// and asked again. The point is drawn once through OnDynamicDraw, on a pipeline that draws nothing.</summary>
    public partial class GetPoint : GetBaseClass {
        Point3d point;

        public Point3d Point() => point;

        public GetResult Get() {
            while (true) {
                string line = CommandLineReader.Ask(Prompt + ":");
                if (string.IsNullOrEmpty(line)) return Outcome = GetResult.Cancel;
                double[] xyz = line.Split(',').Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
                if ((xyz.Length == 2 || xyz.Length == 3) && xyz.All(d => !double.IsNaN(d) && !double.IsInfinity(d))) {
                    point = new Point3d(xyz[0], xyz[1], xyz.Length == 3 ? xyz[2] : 0);
                    OnDynamicDraw(new GetPointDrawEventArgs(point, new Rhino.Display.DisplayPipeline()));
                    return Outcome = GetResult.Point;
                }
                RhinoApp.WriteLine($"\"{line}\" is not a point: type x,y,z.");
            }
        }

        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { }
    }

    public partial class GetPointDrawEventArgs : EventArgs {
        internal GetPointDrawEventArgs(Point3d currentPoint, Rhino.Display.DisplayPipeline display) { CurrentPoint = currentPoint; Display = display; }
        public Point3d CurrentPoint { get; }
        public Rhino.Display.DisplayPipeline Display { get; }
    }
}

namespace Rhino.Display {
    /// <summary>No renderer here: drawing does nothing.</summary>
    public partial class DisplayPipeline {
        internal DisplayPipeline() { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
    }
}

namespace Rhino.UI {
    /// <summary>Prints the title with the proposed name and reads a file name: blank keeps FileName, a name without
    /// extension gets DefaultExt; true unless the input has ended (Cancel) or no file name is given.</summary>
    public partial class SaveFileDialog {
        public string Title { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }
        public string Filter { get; set; }

        public bool ShowSaveDialog() {
            string line = Input.CommandLineReader.Ask($"{Title ?? "Save"} <{FileName}>:");
            if (line == null) return false;
            if (line.Length > 0) FileName = line;
            if (string.IsNullOrEmpty(FileName)) return false;
            if (Path.GetExtension(FileName).Length == 0 && !string.IsNullOrEmpty(DefaultExt)) FileName += "." + DefaultExt.TrimStart('.');
            return true;
        }
    }
}
