/*
 * Names the two back ends, matching the TeraApi and PriveRen service implementations.
 */
namespace PriveRen.Launcher.Core.Services
{
    public enum ServiceType
    {
        TeraApi,
        PriveRen
    }
}
