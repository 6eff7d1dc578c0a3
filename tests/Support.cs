using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using GARVORIA.Acad;
using Microsoft.Win32;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Every test shares the active document, the registry and the language cache, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Garvoria.Tests
{
    /// <summary>A fresh stand-in drawing with the plug-in's settings cleared and English messages.</summary>
    internal sealed class Drawing
    {
        public readonly Document Doc;
        public Database Db => Doc.Database;
        public Editor Ed => Doc.Editor;

        public Drawing()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Velrirel", false);
            Doc = AcApp.DocumentManager.Add("");
            Ed.Input = TextReader.Null;
            Ed.Output = TextWriter.Null;
            L.SetMode("EN");
        }

        /// <summary>Appends entities to model space and returns their ids.</summary>
        public ObjectId[] Add(params Entity[] ents)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
                var ids = ents.Select(e => { var id = ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return id; }).ToArray();
                tr.Commit();
                return ids;
            }
        }

        /// <summary>The live entities of model space of type T.</summary>
        public T[] All<T>() where T : Entity
        {
            using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
            }
        }

        /// <summary>Types the answers, then returns what the editor printed meanwhile.</summary>
        public string Run(Action command, params string[] answers)
        {
            int from = Ed.Transcript.Length;
            Ed.Type(answers);
            command();
            return Ed.Transcript.Substring(from);
        }
    }
}
