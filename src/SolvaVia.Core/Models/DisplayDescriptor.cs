/*
 * Describes one monitor by its id, pixel bounds, per-axis DPI and primary flag, and rejects blank
 * ids and unusable DPI values. From these values it derives scale factors, device-independent size
 * and orientation, all relative to 96 DPI. WithPrimary changes only the primary flag.
 */
using SolvaVia.Core.Enums;
using System;

namespace SolvaVia.Core.Models;

/// <summary>Descripteur immuable d'un écran ou d'un moniteur logique.</summary>
public sealed record DisplayDescriptor
{
    public const double DefaultDpi = 96d;

    public DisplayDescriptor(
        string id,
        DisplayBounds bounds,
        double dpiX,
        double dpiY,
        bool isPrimary)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("L'identifiant d'ecran est obligatoire.", nameof(id));
        }

        // IsFinite rejects NaN and infinities, and the <= 0 test rejects zero, so the scale
        // divisions below never divide by zero.
        if (!double.IsFinite(dpiX) || dpiX <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiX));
        }

        if (!double.IsFinite(dpiY) || dpiY <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(dpiY));
        }

        Id = id;
        Identity = new MonitorIdentity(id);
        Bounds = bounds;
        DpiX = dpiX;
        DpiY = dpiY;
        IsPrimary = isPrimary;
    }

    public string Id { get; }
    public MonitorIdentity Identity { get; }
    public DisplayBounds Bounds { get; }
    public double DpiX { get; }
    public double DpiY { get; }
    public bool IsPrimary { get; }
    /// <summary>
    /// Example: a DpiX of 144 gives a ScaleX of 1.5, so a 2880-pixel-wide display has a DipWidth of
    /// 1920.
    /// </summary>
    public double ScaleX => DpiX / DefaultDpi;
    public double ScaleY => DpiY / DefaultDpi;
    public double DipWidth => Bounds.Width / ScaleX;
    public double DipHeight => Bounds.Height / ScaleY;

    /// <summary>
    /// Equal sides give Square; for example, a 1080x1920 display is Portrait.
    /// </summary>
    public DisplayOrientation Orientation
        => Bounds.Width == Bounds.Height
            ? DisplayOrientation.Square
            : Bounds.Width > Bounds.Height
                ? DisplayOrientation.Landscape
                : DisplayOrientation.Portrait;

    /// <summary>
    /// Returns the same instance when the flag already matches; otherwise it rebuilds through the
    /// constructor, which re-runs the validation.
    /// </summary>
    public DisplayDescriptor WithPrimary(bool isPrimary)
        => IsPrimary == isPrimary
            ? this
            : new DisplayDescriptor(Id, Bounds, DpiX, DpiY, isPrimary);
}
