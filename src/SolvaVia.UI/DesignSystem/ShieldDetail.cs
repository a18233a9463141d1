/*
 * Sizes or levels of detail at which a shield graphic is drawn.
 */
using System.Windows;

namespace SolvaVia.UI.DesignSystem;

public enum ShieldDetail
{
    Hero,
    Header,
    Compact,
    SmallIcon
}
