// Stands in for Windows.UI (Color), Windows.UI.Core (CoreVirtualKeyStates),
// Windows.UI.ViewManagement (UISettings) and Windows.Graphics (RectInt32).
namespace Windows.UI
{
    public struct Color
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.UI.Core
{
    [Flags]
    public enum CoreVirtualKeyStates : uint
    {
        None = 0,
        Down = 1,
        Locked = 2,
    }
}

namespace Windows.UI.ViewManagement
{
    public class UISettings
    {
        /// <summary>
        /// The system's "show animations" setting; the host keeps it (Windows' default is on).
        /// </summary>
        public bool AnimationsEnabled => Microsoft.Maui.StandIn.WinUIHost.AnimationsEnabled;
    }
}

namespace Windows.Graphics
{
    public struct RectInt32
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public RectInt32(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
