/*
 * Builds the connector's staging names for Optos Local: the parameterless Create uses the current
 * process stamp, and both overloads pass the fixed prefix and the one legacy fixed file name to
 * ConnectorStagingNames.
 */
using LORVIDEX.Core.Connectors;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Optos Local's top-level staging prefix.
    /// </summary>
    public static class OptosLocalStagingNames
    {
        public const string Prefix = "optos-local-stage";
        public const string LegacyFixedName = "optos-local-stage.jpg";

        public static ConnectorStagingNames Create()
        {
            return Create(ConnectorStagingNames.CurrentProcessStamp);
        }

        public static ConnectorStagingNames Create(string processStamp)
        {
            return new ConnectorStagingNames(
                Prefix,
                processStamp,
                new[] { LegacyFixedName });
        }
    }
}
