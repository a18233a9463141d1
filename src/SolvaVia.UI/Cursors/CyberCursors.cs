/*
 * Loads a cursor from an application resource the first time Primary is read, then keeps that
 * Cursor and the stream it was read from in static fields.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.IO;

namespace SolvaVia.UI.Cursors;

public static class CyberCursors
{
    private static readonly Lazy<Cursor> PrimaryCursor = new(LoadPrimaryCursor);
    private static Stream? _primaryCursorStream;
    public static Cursor Primary => PrimaryCursor.Value;

    private static Cursor LoadPrimaryCursor()
    {
        // A missing resource throws here, and Lazy caches that exception, so later reads of
        // Primary rethrow it.
        var resource = Application.GetResourceStream(
                           new Uri("pack://application:,,,/SolvaVia;component/Cursors/CyberArrow.cur", UriKind.Absolute))
                       ?? throw new InvalidOperationException("The SolvaVia cursor resource is unavailable.");
        _primaryCursorStream = resource.Stream;
        return new Cursor(_primaryCursorStream);
    }
}
