// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): true colours and colours by layer,
// by block or by index. Not Autodesk's code; written from the public API's names and meaning.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer, ByBlock, ByColor, ByAci, None }

    /// <summary>An entity's colour: by layer, by block, an ACI index or a true RGB colour.</summary>
    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
        }

        public ColorMethod ColorMethod { get; }
        /// <summary>256 by layer, 0 by block, 1..255 an ACI index; a true colour has none (-1).</summary>
        public short ColorIndex { get; }
        /// <summary>The RGB of a true colour; 0 for the others, whose colour comes from elsewhere.</summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);

        /// <summary>ByLayer keeps 256 and ByBlock 0, whatever index is given.</summary>
        public static Color FromColorIndex(ColorMethod method, short index) =>
            new Color(method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index, 0, 0, 0);
    }

    /// <summary>A true colour as drawn (the jig's fill colour).</summary>
    public struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
