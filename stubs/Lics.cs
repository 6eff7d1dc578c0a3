// Stand-in for the plug-in's online licence check. The licence server cannot be had here, so this
// stand-in always refuses: no setting, start, date or test lets a command pass it.
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GARVORIA.Acad
{
    /// <summary>Licence check called first by every command; the stand-in never grants a licence.</summary>
    internal static class Lics
    {
        /// <summary>Prints one line saying the check failed and returns false, as a refused licence does.</summary>
        public static bool CheckOnline()
        {
            AcApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(L.T(
                "\nKiểm tra bản quyền thất bại: không kết nối được máy chủ bản quyền.",
                "\nLicence check failed: the licence server cannot be reached."));
            return false;
        }
    }
}
