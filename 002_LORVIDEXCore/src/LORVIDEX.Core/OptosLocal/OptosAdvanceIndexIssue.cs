using System.Collections.ObjectModel;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// Why the last attempt at the Data Collection Center's index did not produce one,
    /// said in this product's words and named for what to do.
    /// </summary>
    public enum OptosAdvanceIndexIssue
    {
        None,

        /// <summary>Nothing answered at that address. On another computer that can be a firewall.</summary>
        ServerNotAnswering,

        /// <summary>The server answered but will not let this account read the database.</summary>
        NoReadPermission,

        /// <summary>The server answered; the database name does not exist there.</summary>
        NoSuchDatabase,

        SqlLoginOnThisPc,

        /// <summary>The server has no login for this computer's own identity.</summary>
        SqlLoginMissing,

        /// <summary>No password was offered where one is needed.</summary>
        SqlPasswordMissing,

        /// <summary>The account was offered and the server refused it. Not a firewall state.</summary>
        SqlLoginRefused,

        AnotherPc,

        Other
    }
}
