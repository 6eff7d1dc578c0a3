// Stand-in for the AutoCAD host's command line: the part of the host that loads a plug-in and
// runs its commands, and no more. It loads the plug-in dll named on its command line (as NETLOAD
// does), registers every [CommandMethod], makes one empty drawing and reads standard input: a
// line naming a command runs it, and the lines after it answer that command's prompts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadConsole
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadConsole.exe <plug-in.dll>");
                return 2;
            }
            var commands = Load(Path.GetFullPath(args[0]));
            var ed = AcApp.DocumentManager.Add("").Editor;
            ed.WriteMessage("\nLoaded " + Path.GetFileName(args[0]) + ": " + string.Join(", ", commands.Keys.OrderBy(k => k)));
            while (true)
            {
                ed.WriteMessage("\nCommand: ");
                string line = Console.In.ReadLine();
                if (line == null) break;
                string name = line.Trim().ToUpperInvariant();
                if (name.Length == 0) continue;
                ed.WriteMessage(name);
                if (!commands.TryGetValue(name, out var method))
                {
                    ed.WriteMessage("\nUnknown command \"" + name + "\".");
                    continue;
                }
                // Instance commands run on a new instance of their class, as the host does.
                method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
            }
            ed.WriteMessage("\n");
            return 0;
        }

        /// <summary>Every [CommandMethod] of the assembly, by its global name.</summary>
        private static Dictionary<string, MethodInfo> Load(string path)
        {
            var found = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in Assembly.LoadFrom(path).GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                    foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        found[a.GlobalName] = m;
            return found;
        }
    }
}
