/*
 * Result of IApplicationShutdownAdapter.AuthorizeExitAsync: authorized, cancelled or failed.
 */
namespace SolvaVia.Core.Enums
{
    public enum ShutdownAuthorizationResult
    {
        Authorized = 0,
        Cancelled,
        Failed
    }
}
