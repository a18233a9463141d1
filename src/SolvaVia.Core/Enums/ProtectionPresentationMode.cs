/*
 * How protection is presented: Visible, the zero default, or Confidential.
 */
namespace SolvaVia.Core.Enums
{
    public enum ProtectionPresentationMode
    {
        Visible = 0,
        Confidential,
    }
}
