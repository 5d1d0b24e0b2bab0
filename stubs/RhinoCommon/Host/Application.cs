// Part of the stand-in for Rhino (RhinoCommon): the document, the application, units, commands and plug-in loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects.Tables;

namespace Rhino {
    /// <summary>Rhino's unit systems (the numbers are Rhino's).</summary>
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static partial class RhinoMath {
        /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units; 1 when either is None.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) {
            double a = Metres(from), b = Metres(to);
            return a == 0 || b == 0 ? 1.0 : a / b;
        }

        static double Metres(UnitSystem u) => u switch {
            UnitSystem.Millimeters => 0.001, UnitSystem.Centimeters => 0.01, UnitSystem.Meters => 1.0,
            UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048, _ => 0.0
        };
    }

    /// <summary>An in-memory document: objects, layers (with "Default" at index 0), groups, no views to draw.</summary>
    public partial class RhinoDoc {
        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>Makes a new empty document (the template is not read) and makes it the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) {
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            return doc;
        }

        RhinoDoc() {
            Layers = new LayerTable();
            Objects = new ObjectTable(this);
            Groups = new GroupTable(this);
            Views = new ViewTable();
            Layers.Add(new DocObjects.Layer { Name = "Default" });
        }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Inches;
        public double ModelAbsoluteTolerance { get; } = 0.001;
        public double ModelRelativeTolerance { get; } = 0.01;
        public double ModelAngleToleranceDegrees { get; } = 1.0;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; }

        /// <summary>Adds the objects of a file to this document; only OBJ is read (see FileObj.Read).</summary>
        public bool Import(string filePath) {
            if (!File.Exists(filePath)) { RhinoApp.WriteLine($"Import: file not found: {filePath}"); return false; }
            if (!string.Equals(Path.GetExtension(filePath), ".obj", StringComparison.OrdinalIgnoreCase)) {
                RhinoApp.WriteLine($"Import: only .obj files can be read here: {filePath}");
                return false;
            }
            return FileIO.FileObj.Read(filePath, this);
        }
    }

    public static partial class RhinoApp {
        /// <summary>Rhino's command history: standard output.</summary>
        public static void WriteLine(string message) => Console.Out.WriteLine(message);

        /// <summary>Runs the command named by the script (leading '!', '_' and '-' are dropped, case is ignored) on the
        /// active document; its prompts read the next lines of standard input. False for an unknown command, a command
        /// that throws (the exception is printed, as Rhino reports it), or a result other than Success.</summary>
        public static bool RunScript(string script, bool echo) {
            string name = (script ?? "").Trim().TrimStart('!', ' ', '_', '-');
            if (echo) WriteLine("Command: " + name);
            Command cmd = Command.Find(name);
            if (cmd == null) { WriteLine($"Unknown command: {name}"); return false; }
            try {
                return cmd.Run(RhinoDoc.ActiveDoc, RunMode.Scripted) == Result.Success;
            } catch (Exception e) {
                WriteLine($"Command {cmd.EnglishName} failed: {e}");
                return false;
            }
        }
    }
}

namespace Rhino.Commands {
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Scripted = 1 }

    /// <summary>A command; RhinoApp.RunScript knows it by EnglishName once it has been created.</summary>
    public abstract partial class Command {
        static readonly List<Command> created = new List<Command>();

        protected Command() { lock (created) created.Add(this); }

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        internal static Command Find(string name) {
            lock (created) return created.LastOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Rhino.PlugIns {
    public abstract partial class PlugIn {
        static readonly Dictionary<Assembly, PlugIn> loaded = new Dictionary<Assembly, PlugIn>();

        /// <summary>Loads a plug-in assembly as Rhino does: creates its PlugIn subclass, then each non-abstract Command
        /// subclass with a public parameterless constructor. Loading the same assembly again returns the same plug-in;
        /// null when the file cannot be loaded or holds no PlugIn.</summary>
        public static PlugIn LoadPlugIn(string path) {
            Assembly asm;
            try { asm = Assembly.LoadFrom(path); } catch (Exception e) {
                RhinoApp.WriteLine($"Unable to load plug-in {path}: {e.Message}");
                return null;
            }
            lock (loaded) {
                if (loaded.TryGetValue(asm, out PlugIn known)) return known;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                bool Creatable(Type t, Type b) => b.IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null;
                Type pt = types.FirstOrDefault(t => Creatable(t, typeof(PlugIn)));
                if (pt == null) { RhinoApp.WriteLine($"Unable to load plug-in {path}: no PlugIn class"); return null; }
                var plugIn = (PlugIn)Activator.CreateInstance(pt);
                foreach (Type ct in types.Where(t => Creatable(t, typeof(Command)))) Activator.CreateInstance(ct);
                loaded[asm] = plugIn;
                return plugIn;
            }
        }
    }
}
