// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): a text command line. Answers come
// one line each from a queue (Editor.Type), else from Editor.Input; the end of input answers Cancel.
// Every prompt, echoed answer, message and preview summary goes to Editor.Output and the Transcript.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// AutoCAD's PromptStatus also has Modeless and Other; this stub has neither, so no prompt here
    /// ever returns them.
    /// </summary>
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public enum SamplerStatus { OK, NoChange, Cancel }

    /// <summary>
    /// AutoCAD's CursorType has more cursor shapes than these four; the stub only stores the
    /// choice, and Acquire never reads it or draws a cursor.
    /// </summary>
    public enum CursorType { NoSpecialCursor, Crosshair, RectangularCursor, RubberBand }

    [Flags]
    public enum UserInputControls
    {
        /// <summary>
        /// AutoCAD's enum has many more flags, such as NoZeroResponseAccepted and
        /// NoNegativeResponseAccepted; the four kept here have the same values as in AutoCAD, but
        /// Acquire reads none of them.
        /// </summary>
        GovernedByOrthoMode = 1, NullResponseAccepted = 2, Accept3dCoordinates = 128, GovernedByUCSDetect = 4096
    }

    /// <summary>The keywords of a prompt, by global name; Default answers an empty line.</summary>
    public sealed class KeywordCollection : IEnumerable
    {
        private readonly List<string> names = new List<string>();
        public void Add(string globalName) => names.Add(globalName);
        public string Default { get; set; }
        internal int Count => names.Count;
        public IEnumerator GetEnumerator() => names.GetEnumerator();

        /// <summary>The keyword named (any case), else the only one it begins, else the only one whose capitals it spells (eXit: X).</summary>
        internal string Match(string s)
        {
            var hit = names.FirstOrDefault(k => k.Equals(s, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            var begun = names.Where(k => k.StartsWith(s, StringComparison.OrdinalIgnoreCase)).ToList();
            if (begun.Count == 1) return begun[0];
            var spelt = names.Where(k => new string(k.Where(char.IsUpper).ToArray()).Equals(s, StringComparison.OrdinalIgnoreCase)).ToList();
            return spelt.Count == 1 ? spelt[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; }
        internal virtual string DefaultText => null;

        /// <summary>The message, then "[A/B/C]" when keywords are appended, then "&lt;default&gt;", then ": ".</summary>
        internal string Prompt()
        {
            string s = (Message ?? "").TrimEnd(), def = DefaultText ?? Keywords.Default;
            bool kws = AppendKeywordsToMessage && Keywords.Count > 0;
            if (kws || def != null) s = s.TrimEnd(':').TrimEnd();
            if (kws) s += " [" + string.Join("/", Keywords.Cast<string>()) + "]";
            if (def != null) s += " <" + def + ">";
            return s.EndsWith(":") ? s + " " : s + ": ";
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
        public CursorType Cursor { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDistanceOptions : PromptNumericalOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Keywords are listed in the prompt unless AppendKeywordsToMessage is turned off.</summary>
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { AppendKeywordsToMessage = true; }
        public bool AllowNone { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        internal override string DefaultText => UseDefaultValue ? DefaultValue : null;
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();
        internal string RejectMessage = "\nThat object is not allowed.";
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));

        internal bool Allows(Type t) => Allowed.Count == 0 || Allowed.Any(a => a.Value ? t == a.Key : a.Key.IsAssignableFrom(t));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        /// <summary>The stand-in's layers are never locked.</summary>
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, string k, Point3d value) : base(s, k) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus s, string k, double value) : base(s, k) { Value = value; }
        public double Value { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus s, string k, int value) : base(s, k) { Value = value; }
        public int Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        /// <summary>
        /// AutoCAD's PromptEntityResult also carries the PickedPoint of the pick; this stub keeps
        /// only the ObjectId.
        /// </summary>
        internal PromptEntityResult(PromptStatus s, string k, ObjectId id) : base(s, k) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { this.ids = ids.ToArray(); }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    /// <summary>Keeps the entities whose DXF name is in a group-0 list ("LINE,ARC"); other groups are not read.</summary>
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }

        internal bool Accepts(Entity e) => values.Where(v => v.TypeCode == 0).All(v =>
            Convert.ToString(v.Value, CultureInfo.InvariantCulture).Split(',').Any(n => n.Trim().Equals(e.DxfName, StringComparison.OrdinalIgnoreCase)));
    }

    public abstract class Jig
    {
        /// <summary>Reads the cursor through prompts.AcquirePoint and updates the jig.</summary>
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    }

    public abstract class DrawJig : Jig
    {
        protected internal abstract bool WorldDraw(WorldDraw draw);
    }

    /// <summary>The cursor of a drag. AcquirePoint reads the next answer; its points are WCS.</summary>
    public sealed class JigPrompts
    {
        private readonly Editor ed;
        internal PromptResult Final;   // set by an answer that ends the drag
        internal bool Asked;
        internal JigPrompts(Editor ed) { this.ed = ed; }
        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => ed.Acquire(options, this);
    }

    public sealed class Editor
    {
        private readonly Document doc;
        private readonly Queue<string> typed = new Queue<string>();
        private readonly StringBuilder transcript = new StringBuilder();

        internal Editor(Document doc) { this.doc = doc; }

        /// <summary>Where answers come from once the typed queue is empty (standard input by default).</summary>
        public TextReader Input { get; set; } = Console.In;
        /// <summary>Where everything the editor prints goes (standard output by default); the Transcript keeps it too.</summary>
        public TextWriter Output { get; set; } = Console.Out;
        public string Transcript => transcript.ToString();
        /// <summary>UCS to WCS (identity: the world).</summary>
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>Queues typed answers, one line each.</summary>
        public void Type(params string[] lines) { foreach (var l in lines) typed.Enqueue(l); }

        public void WriteMessage(string message) => Print(message);

        /// <summary>The stand-in has no pick-first set to show.</summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects) { }

        private void Print(string s)
        {
            Output.Write(s);
            Output.Flush();
            transcript.Append(s);
        }

        /// <summary>Prints the prompt, takes the next answer and echoes it; null means Cancel (*Cancel* or the end of input).</summary>
        internal string Ask(string prompt)
        {
            Print(prompt);
            string line = typed.Count > 0 ? typed.Dequeue() : Input.ReadLine();
            Print(line ?? "*Cancel*");
            return line == null || line.Trim() == "*Cancel*" ? null : line;
        }

        /// <summary>
        /// Asks until an answer is taken: a keyword, or a line that accept takes (it returns null, else
        /// the complaint to print). An empty line gives the default keyword, None when allowed, else
        /// the prompt again.
        /// </summary>
        private PromptStatus Loop(PromptOptions o, bool allowNone, Func<string, string> accept, out string keyword)
        {
            while (true)
            {
                string line = Ask(o.Prompt())?.Trim();
                keyword = null;
                if (line == null) return PromptStatus.Cancel;
                if (line.Length == 0)
                {
                    if ((keyword = o.Keywords.Default) != null) return PromptStatus.Keyword;
                    if (allowNone) return PromptStatus.None;
                    continue;
                }
                if ((keyword = o.Keywords.Match(line)) != null) return PromptStatus.Keyword;
                string complaint = accept(line);
                if (complaint == null) return PromptStatus.OK;
                Print(complaint);
            }
        }

        private static bool Number(string s, out double v) =>
            double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>"x,y" or "x,y,z" (invariant numbers).</summary>
        private static bool Point(string s, out Point3d p)
        {
            p = default;
            var parts = s.Split(',');
            var v = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++) if (!Number(parts[i], out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        private static string Limits(PromptNumericalOptions o, double v) =>
            !o.AllowZero && v == 0 ? "\nValue must be nonzero." : !o.AllowNegative && v < 0 ? "\nValue must be positive." : null;

        /// <summary>A UCS point typed by the user.</summary>
        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            Point3d p = default;
            // Only absolute typed coordinates are read. AutoCAD also takes relative (@) and polar
            // input and points picked on screen, and draws a rubber band from BasePoint when
            // UseBasePoint is set; this stub ignores UseBasePoint and BasePoint.
            var st = Loop(options, options.AllowNone, s => Point(s, out p) ? null : "\nPoint or option keyword required.", out var kw);
            return new PromptPointResult(st, kw, p);
        }

        /// <summary>
        /// Only a typed number is taken here. AutoCAD's GetDistance also accepts two picked points
        /// and returns the distance between them.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => Real(options, options.UseDefaultValue, options.DefaultValue);
        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => Real(options, options.UseDefaultValue, options.DefaultValue);

        private PromptDoubleResult Real(PromptNumericalOptions o, bool useDef, double def)
        {
            double v = 0;
            var st = Loop(o, useDef || o.AllowNone, s => Number(s, out v) ? Limits(o, v) : "\nRequires a number.", out var kw);
            if (st == PromptStatus.None && useDef) { st = PromptStatus.OK; v = def; }
            return new PromptDoubleResult(st, kw, v);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            int v = 0;
            var st = Loop(o, o.UseDefaultValue || o.AllowNone, s =>
                !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? "\nRequires an integer."
                : v < o.LowerLimit || v > o.UpperLimit ? "\nRequires an integer between " + o.LowerLimit + " and " + o.UpperLimit + "."
                : Limits(o, v), out var kw);
            if (st == PromptStatus.None && o.UseDefaultValue) { st = PromptStatus.OK; v = o.DefaultValue; }
            return new PromptIntegerResult(st, kw, v);
        }

        /// <summary>OK with the keyword's global name in StringResult.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var st = Loop(options, options.AllowNone, s => "\nInvalid option keyword.", out var kw);
            return new PromptResult(st == PromptStatus.Keyword ? PromptStatus.OK : st, kw);
        }

        /// <summary>The line (cut at the first space unless AllowSpaces); an empty one gives the default when there is one.</summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.Prompt());
            if (line == null) return new PromptResult(PromptStatus.Cancel, null);
            if (!options.AllowSpaces) line = line.Trim().Split(' ')[0];
            if (line.Trim().Length == 0 && options.UseDefaultValue) line = options.DefaultValue;
            return new PromptResult(PromptStatus.OK, line);
        }

        /// <summary>A picked point (the nearest entity within VIEWSIZE/100) or L (the last entity made).</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            var id = ObjectId.Null;
            var st = Loop(options, options.AllowNone, s =>
            {
                id = s.Equals("L", StringComparison.OrdinalIgnoreCase) ? Last() : Point(s, out var p) ? Pick(p) : ObjectId.Null;
                return id.IsNull ? "\nNothing selected." : options.Allows(id.Obj.GetType()) ? null : options.RejectMessage;
            }, out var kw);
            return new PromptEntityResult(st, kw, st == PromptStatus.OK ? id : ObjectId.Null);
        }

        /// <summary>Lines up to an empty one: ALL, L, "W x1,y1 x2,y2" (wholly inside) or a picked point; nothing chosen is Error.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var chosen = new List<ObjectId>();
            while (true)
            {
                string line = Ask(options.MessageForAdding ?? "\nSelect objects: ")?.Trim();
                if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (line.Length == 0) break;
                var found = Find(line);
                if (found == null) { Print("\n*Invalid selection*"); continue; }
                found = found.Where(i => filter == null || filter.Accepts((Entity)i.Obj)).ToList();
                chosen.AddRange(found.Where(i => !chosen.Contains(i)));
                Print("\n" + found.Count + " found, " + chosen.Count + " total");
            }
            return chosen.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(chosen));
        }

        private List<ObjectId> Find(string line)
        {
            if (line.Equals("ALL", StringComparison.OrdinalIgnoreCase)) return Selectable().Select(e => e.ObjectId).ToList();
            if (line.Equals("L", StringComparison.OrdinalIgnoreCase)) return new[] { Last() }.Where(i => !i.IsNull).ToList();
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 3 && w[0].Equals("W", StringComparison.OrdinalIgnoreCase) && Point(w[1], out var a) && Point(w[2], out var b))
            {
                var inv = CurrentUserCoordinateSystem.Inverse();
                return Selectable().Where(e => e.Bounds is Extents3d x && Enumerable.Range(0, 8).All(i =>
                {
                    var c = new Point3d((i & 1) != 0 ? x.MaxPoint.X : x.MinPoint.X, (i & 2) != 0 ? x.MaxPoint.Y : x.MinPoint.Y,
                        (i & 4) != 0 ? x.MaxPoint.Z : x.MinPoint.Z).TransformBy(inv);
                    return c.X >= Math.Min(a.X, b.X) && c.X <= Math.Max(a.X, b.X) && c.Y >= Math.Min(a.Y, b.Y) && c.Y <= Math.Max(a.Y, b.Y);
                })).Select(e => e.ObjectId).ToList();
            }
            return Point(line, out var p) ? new[] { Pick(p) }.Where(i => !i.IsNull).ToList() : null;
        }

        /// <summary>Model space entities that can be seen: visible, on a layer that is neither off nor frozen.</summary>
        private IEnumerable<Entity> Selectable() => doc.Database.ModelSpace.Cast<ObjectId>().Select(i => (Entity)i.Obj)
            .Where(e => e.Visible && !(e.LayerId.Obj is LayerTableRecord l && (l.IsOff || l.IsFrozen)));

        private ObjectId Last() => Selectable().LastOrDefault()?.ObjectId ?? ObjectId.Null;

        /// <summary>The entity passing nearest the UCS point, within VIEWSIZE/100.</summary>
        private ObjectId Pick(Point3d ucsPoint)
        {
            var w = ucsPoint.TransformBy(CurrentUserCoordinateSystem);
            double tol = Convert.ToDouble(doc.Variable("VIEWSIZE", null)) / 100, best = double.MaxValue;
            var id = ObjectId.Null;
            foreach (var e in Selectable())
            {
                double d = e.PickDistance(w);
                if (d <= tol && d < best) { best = d; id = e.ObjectId; }
            }
            return id;
        }

        /// <summary>
        /// Runs a drag: Sampler reads each answer through AcquirePoint. "~x,y" moves the cursor, then
        /// WorldDraw draws the preview and one summary line is printed; "x,y" moves and accepts (OK);
        /// a keyword, an empty line (None) or *Cancel* end the drag.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            while (true)
            {
                prompts.Asked = false;
                var s = jig.Sampler(prompts);
                if (prompts.Final != null) return prompts.Final;
                if (!prompts.Asked || s == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
                if (s == SamplerStatus.OK && jig is DrawJig dj)
                {
                    var draw = new WorldDraw();
                    dj.WorldDraw(draw);
                    Print(draw.Geometry.Summary());
                }
            }
        }

        internal PromptPointResult Acquire(JigPromptPointOptions o, JigPrompts prompts)
        {
            prompts.Asked = true;
            var p = default(Point3d);
            bool move = false;
            // Loop is always given allowNone true, so an empty line ends the drag with None even
            // when NullResponseAccepted is not in UserInputControls. In AutoCAD a jig accepts a
            // null response only when that flag is set.
            var st = Loop(o, true, s => Point((move = s.StartsWith("~")) ? s.Substring(1) : s, out p) ? null : "\nPoint or option keyword required.", out var kw);
            var r = new PromptPointResult(st, kw, p.TransformBy(CurrentUserCoordinateSystem));
            if (!(st == PromptStatus.OK && move)) prompts.Final = r;
            return r;
        }
    }
}
