/*
 * Display shape as landscape, portrait or square, with Landscape as the zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum DisplayOrientation
    {
        Landscape = 0,
        Portrait,
        Square,
    }
}
