using System;
using System.Collections.Generic;
using LORVIDEX.Core.ImageNet5;

namespace AlbeRo.Classes
{
    /// <summary>
    /// One SQL Server instance found by discovery, decorated with the connection
    /// string pieces the wizard wants: where it lives (local machine or another
    /// computer on the network) and whether it is the default instance
    /// (MSSQLSERVER, which connects WITHOUT an \Instance suffix).
    /// </summary>
    public sealed partial class DiscoveredSqlServerInstance
    {
        public DiscoveredSqlServerInstance(SqlServerInstanceInfo info, bool isLocal)
        {
            Info = info;
            IsLocal = isLocal;
        }

        /// <summary>The raw instance record.</summary>
        public SqlServerInstanceInfo Info { get; private set; }

        /// <summary>True when this instance was discovered on the local machine.</summary>
        public bool IsLocal { get; private set; }

        /// <summary>The host or IP the instance is served from.</summary>
        public string Host { get { return Info.Host; } }

        /// <summary>The instance name.</summary>
        public string Instance { get { return Info.Instance; } }

        /// <summary>True when this is the default instance (MSSQLSERVER). The
        /// default instance has NO \Instance suffix — appending one produces a
        /// broken connection string.</summary>
        public bool IsDefaultInstance
        {
            get { return String.Equals(Info.Instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The value to put into the server name combo/text box.</summary>
        ///
        /// The default instance on the local machine is "localhost" (no
        /// \MSSQLSERVER suffix). A NAMED instance on the local machine is
        /// expressed as ".\Instance".
        public string ConnectValue
        {
            get
            {
                if (IsDefaultInstance)
                    return IsLocal ? "localhost" : Info.Host;
                return IsLocal ? ("." + "\\" + Info.Instance) : Info.DisplayName;
            }
        }

        /// <summary>Short human label for where the instance lives.</summary>
        public string WhereLabel
        {
            get { return IsLocal ? "this PC" : "another computer on the network"; }
        }

        /// <summary>Short version label shown next to the instance in the
        /// dropdown, e.g. "(SQL 15.0)". Derived from the version
        /// ("15.0.2000.5"); trimmed to just the two leading version components so a
        /// detail build number does not clutter the dropdown.</summary>
        public string VersionLabel
        {
            get
            {
                if (String.IsNullOrWhiteSpace(Info.Version))
                    return String.Empty;

                string[] parts = Info.Version.Split('.');
                string compact = (parts.Length >= 2) ? (parts[0] + "." + parts[1]) : Info.Version;
                return "(SQL " + compact + ")";
            }
        }

        /// <summary>True when a typed/selected server name refers to this
        /// instance, comparing in any of the forms the wizard accepts
        /// (localhost, 127.0.0.1, (local), ., MACHINE\Instance, …).</summary>
        public bool Matches(string value)
        {
            string candidate = (value ?? String.Empty).Trim();
            if (candidate.Length == 0)
                return false;

            if (String.Equals(candidate, Info.DisplayName, StringComparison.OrdinalIgnoreCase) ||
                String.Equals(candidate, ConnectValue, StringComparison.OrdinalIgnoreCase))
                return true;

            // Match by host even if the user typed an IP for a remote box.
            if (!IsLocal)
                return IsDefaultInstance && String.Equals(candidate, Info.Host, StringComparison.OrdinalIgnoreCase);

            if (IsDefaultInstance)
                return candidate == "." || candidate == "127.0.0.1" ||
                       String.Equals(candidate, "(local)", StringComparison.OrdinalIgnoreCase) ||
                       String.Equals(candidate, "localhost", StringComparison.OrdinalIgnoreCase) ||
                       String.Equals(candidate, Info.Host, StringComparison.OrdinalIgnoreCase);

            string instanceSuffix = "\\" + Info.Instance;
            return String.Equals(candidate, "." + instanceSuffix, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(candidate, "(local)" + instanceSuffix, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(candidate, "localhost" + instanceSuffix, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() { return ConnectValue; }
    }

    /// <summary>
    /// Results of a discovery pass, plus a human-readable reason suitable for dialogs.
    /// </summary>
    public sealed class SqlServerDiscoveryResult
    {
        public SqlServerDiscoveryResult(IReadOnlyList<DiscoveredSqlServerInstance> instances, String reason)
        {
            Instances = instances ?? new List<DiscoveredSqlServerInstance>();
            Reason = reason;
        }

        /// <summary>The discovered instances.</summary>
        public IReadOnlyList<DiscoveredSqlServerInstance> Instances { get; private set; }

        /// <summary>Explains an empty result.</summary>
        public String Reason { get; private set; }
    }
}
