// Stands in for Windows.UI (Color), Windows.UI.Core (CoreVirtualKeyStates),
// Windows.UI.ViewManagement (UISettings) and Windows.Graphics (RectInt32).
namespace Windows.UI
{
    public struct Color : IEquatable<Color>
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;

        public override bool Equals(object? obj) => obj is Color other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(A, R, G, B);

        public static bool operator ==(Color left, Color right) => left.Equals(right);

        public static bool operator !=(Color left, Color right) => !left.Equals(right);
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
    public struct RectInt32 : IEquatable<RectInt32>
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

        public bool Equals(RectInt32 other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;

        public override bool Equals(object? obj) => obj is RectInt32 other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

        public static bool operator ==(RectInt32 left, RectInt32 right) => left.Equals(right);

        public static bool operator !=(RectInt32 left, RectInt32 right) => !left.Equals(right);
    }
}
