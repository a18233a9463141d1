using System;

namespace SolvaVia.Core.Models;

/// <summary>
/// Rectangle demi-ouvert [X, Y, Width, Height]. Le bord droit et le bord bas sont exclus afin
/// d'éviter qu'une colonne ou une ligne appartienne simultanément à deux moniteurs adjacents.
/// </summary>
public readonly record struct DisplayBounds
{
    /// <summary>
    /// Only the size is checked. X and Y may be negative, so origins left of or above zero are
    /// accepted.
    /// </summary>
    public DisplayBounds(int x, int y, int width, int height)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "La largeur d'un ecran doit etre positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(height),
                "La hauteur d'un ecran doit etre positive.");
        }

        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping, e.g. X = int.MaxValue with
    /// Width = 1.
    /// </summary>
    public int Right => checked(X + Width);
    public int Bottom => checked(Y + Height);
}
