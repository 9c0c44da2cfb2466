/*
 * Carries an export's outcome to event subscribers as three read-only values: whether it
 * succeeded, the format name, and a record count.
 */
using System;
using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Popups;

/// <summary>
/// Event args for export result popup
/// </summary>
public sealed class ExportResultEventArgs : EventArgs
{
    public bool Success { get; }
    public string Format { get; }
    public int RecordsCount { get; }

    /// <summary>
    /// Values are stored exactly as passed, with no checks on null format or negative counts.
    /// </summary>
    public ExportResultEventArgs(bool success, string format, int recordsCount)
    {
        Success = success;
        Format = format;
        RecordsCount = recordsCount;
    }
}
