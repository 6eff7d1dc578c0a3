// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): the runtime classes, the AutoCAD
// exception and the command attribute, as far as the plug-in and the other stand-in files use them.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Root of AutoCAD's object classes.</summary>
    public class RXObject : IDisposable
    {
        /// <summary>The runtime class of a .NET type (one instance per type).</summary>
        public static RXClass GetClass(Type type) => RXClass.Of(type);

        /// <summary>Nothing to release: stand-in objects are plain managed objects.</summary>
        public void Dispose() { }

        public virtual object Clone() => MemberwiseClone();
    }

    /// <summary>A runtime class; it wraps the .NET type of the objects it describes.</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> all = new Dictionary<Type, RXClass>();
        internal readonly Type Type;
        private RXClass(Type t) { Type = t; }

        internal static RXClass Of(Type t)
        {
            lock (all)
            {
                if (!all.TryGetValue(t, out var c)) all[t] = c = new RXClass(t);
                return c;
            }
        }

        /// <summary>True when this class is <paramref name="other"/> or derives from it.</summary>
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
    }

    public enum ErrorStatus
    {
        OK, InvalidInput, NotApplicable, CannotScaleNonUniformly, InvalidExtents, WasErased, KeyNotFound,
        NullObjectId, WrongObjectType, DuplicateKey, InvalidIndex, NoDatabase, NotInDatabase
    }

    /// <summary>An error raised by AutoCAD; the message is the status name as AutoCAD spells it (eWasErased).</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base("e" + errorStatus) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4 }

    /// <summary>Marks a method as a command that the host registers under its global name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
}
