/*
 * Keeps one shared document tile size, defaulting to 148 by 200, which SetSize updates with a
 * separate PropertyChanged notification for each dimension that actually changes.
 */
using System.ComponentModel;

namespace jalsaTix.Services.Layout
{
    /// <summary>
    /// Shared document tile size, updated via SetSize.
    /// </summary>
    public sealed class DocumentTileMetricsHolder : INotifyPropertyChanged
    {
        private double _tileWidth = 148;
        private double _tileHeight = 200;

        private DocumentTileMetricsHolder()
        {
        }

        public static DocumentTileMetricsHolder Instance { get; } = new();

        public double TileWidth => _tileWidth;

        public double TileHeight => _tileHeight;

        public void SetSize(double width, double height)
        {
            // A non-positive width or height rejects the whole call, so SetSize(0, 220) leaves
            // both dimensions untouched.
            if (width <= 0 || height <= 0)
                return;
            if (_tileWidth != width)
            {
                _tileWidth = width;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileWidth)));
            }
            // Compared independently of width, so SetSize(148, 220) from the defaults raises only
            // the TileHeight notification.
            if (_tileHeight != height)
            {
                _tileHeight = height;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileHeight)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
