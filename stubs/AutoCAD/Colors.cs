// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): true colours and AutoCAD Color Index
// (ACI) colours. Not Autodesk's code; written from the public API's names and meaning.
using System;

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
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);

        /// <summary>ByAci takes the index's RGB from the ACI palette; ByLayer/ByBlock keep 256/0 and show white.</summary>
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            else if (method == ColorMethod.ByBlock) index = 0;
            else if (method == ColorMethod.ByAci && (index < 1 || index > 255)) throw new ArgumentOutOfRangeException(nameof(index));
            Aci(method == ColorMethod.ByAci ? index : 7, out byte r, out byte g, out byte b);
            return new Color(method, index, r, g, b);
        }

        /// <summary>
        /// The ACI palette by its pattern (within a unit or two of the published table): 1..7 the named
        /// colours, 8/9 greys; 10..249 run 24 hues 15° apart, each in five shades (value 1, .65, .5,
        /// .3, .15), even indices full colour and odd ones half saturated; 250..255 greys 51..255.
        /// </summary>
        private static void Aci(int i, out byte r, out byte g, out byte b)
        {
            byte[][] basic =
            {
                new byte[] { 255, 0, 0 }, new byte[] { 255, 255, 0 }, new byte[] { 0, 255, 0 }, new byte[] { 0, 255, 255 },
                new byte[] { 0, 0, 255 }, new byte[] { 255, 0, 255 }, new byte[] { 255, 255, 255 },
                new byte[] { 128, 128, 128 }, new byte[] { 192, 192, 192 }
            };
            if (i < 10) { r = basic[i - 1][0]; g = basic[i - 1][1]; b = basic[i - 1][2]; return; }
            if (i >= 250) { r = g = b = (byte)(51 + (i - 250) * 204 / 5); return; }
            double h = (i / 10 - 1) * 15.0 / 60.0, v = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[(i % 10) / 2], s = i % 2 == 0 ? 1.0 : 0.5;
            Func<double, byte> ch = n =>
            {
                double k = (n + h) % 6;
                return (byte)Math.Round(255 * v * (1 - s * Math.Max(0, Math.Min(1, Math.Min(k, 4 - k)))));
            };
            r = ch(5); g = ch(3); b = ch(1);
        }

        public override string ToString() =>
            ColorMethod == ColorMethod.ByColor ? Red + "," + Green + "," + Blue
            : ColorMethod == ColorMethod.ByLayer ? "BYLAYER"
            : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK"
            : ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : "NONE";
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
