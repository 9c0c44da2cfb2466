/*
 * Holds one process-wide tile height that starts at 140 and raises PropertyChanged only when a
 * different value is assigned, so bindings to the shared Instance refresh without redundant
 * notifications.
 */
using System.ComponentModel;

namespace jalsaTix.Services.Layout
{
    /// <summary>
    /// Shared card tile height; bind CollectionView.ItemSize here.
    /// </summary>
    public sealed class CardTileGridMetricsHolder : INotifyPropertyChanged
    {
        private double _tileHeight = 140;

        private CardTileGridMetricsHolder()
        {
        }

        public static CardTileGridMetricsHolder Instance { get; } = new();

        public double TileHeight
        {
            get => _tileHeight;
            set
            {
                // Plain equality check with no range validation, so zero or negative heights are
                // stored and announced like any other value.
                if (_tileHeight == value)
                    return;
                _tileHeight = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileHeight)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
