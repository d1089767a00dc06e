namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// The button an Advance-Review card offers for what it reports.
    /// </summary>
    public enum OptosAdvanceCardButton
    {
        None,
        /// <summary>Stopped at the server.</summary>
        OpenSqlServer,
        OpenDatabase,
        OpenSignIn,
        /// <summary>Refused at the sign-in. The user name is recorded on the card; the password never is.</summary>
        OpenLogin,
        OpenPassword,
        /// <summary>A step to let this computer past the firewall of the computer where the database is.</summary>
        GetFixScript,
        UseThisFolder
    }

    /// <summary>How a card is coloured.</summary>
    public enum OptosAdvanceCardTone
    {
        Plain,
        Good,
        Slower
    }
}
