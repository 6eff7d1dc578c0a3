// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices, .ApplicationServices.Core
// and .Windows): the open drawings, their system variables and the file dialog. A test or the
// console makes a drawing with DocumentManager.Add; it becomes the active document.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>A variable of the active drawing; an unknown name throws InvalidInput.</summary>
        public static object GetSystemVariable(string name) => DocumentManager.MdiActiveDocument.Variable(name, null);
        public static void SetSystemVariable(string name, object value) => DocumentManager.MdiActiveDocument.Variable(name, value);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same members as ApplicationServices.Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    public sealed class DocumentCollection
    {
        internal DocumentCollection() { }

        public Document MdiActiveDocument { get; private set; }

        /// <summary>A new empty drawing (the template name is not read), which becomes the active document.</summary>
        public Document Add(string templateFileName) => MdiActiveDocument = new Document();
    }

    public sealed class Document
    {
        private readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            // A new drawing's view: the 420 × 297 limits of an A3 sheet, seen whole on a 1600 × 900
            // pixel screen, looking down Z without twist; new arrays are associative (AutoCAD's default).
            ["VIEWCTR"] = new Point3d(210, 148.5, 0),
            ["VIEWSIZE"] = 297.0,
            ["SCREENSIZE"] = new Point2d(1600, 900),
            ["VIEWTWIST"] = 0.0,
            ["VIEWDIR"] = new Vector3d(0, 0, 1),
            ["ARRAYASSOCIATIVITY"] = (short)1,
        };

        internal Document()
        {
            Database = new Database();
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>Reads (value null) or sets a variable; a value of another type is converted when it can be.</summary>
        internal object Variable(string name, object value)
        {
            if (name == null || !vars.TryGetValue(name, out var cur)) throw new AcEx(ErrorStatus.InvalidInput);
            if (value == null) return cur;
            if (value.GetType() != cur.GetType())
            {
                if (!(value is IConvertible && cur is IConvertible)) throw new AcEx(ErrorStatus.InvalidInput);
                value = Convert.ChangeType(value, cur.GetType(), CultureInfo.InvariantCulture);
            }
            return vars[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The file dialog, as a command-line question: it reads one answer from the active editor.</summary>
    public sealed class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags { NoUrls = 1, NoFtpSites = 2, AllowAnyExtension = 4, SearchPath = 8, DefaultIsFolder = 16 }

        private readonly string title, defaultName;

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            this.title = title;
            this.defaultName = defaultName;
        }

        public string Filename { get; private set; }

        /// <summary>A path answers OK (Filename); an empty line, *Cancel* or the end of input answer Cancel.</summary>
        public System.Windows.Forms.DialogResult ShowDialog()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            string line = ed.Ask("\n" + title + (string.IsNullOrEmpty(defaultName) ? "" : " <" + defaultName + ">") + ": ")?.Trim();
            if (string.IsNullOrEmpty(line)) return System.Windows.Forms.DialogResult.Cancel;
            Filename = line;
            return System.Windows.Forms.DialogResult.OK;
        }
    }
}
