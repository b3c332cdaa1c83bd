/*
 * Holds a registration switch that is hard-coded to false, so RegisterIfEnabled never invokes the
 * callback it is given.
 */
using Peldedex.Core.Satellites;
using Peldedex.Web.Models;

namespace Peldedex.Web;

internal static class ParkedSatelliteFeature
{
    internal static bool Enabled => false;

    internal static void RegisterIfEnabled(Action register)
    {
        if (Enabled)
            register();
    }
}
