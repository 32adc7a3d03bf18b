namespace DorriLor.Core.Library.Classes
{
    /// <summary>
    /// Sign-in and drive-mapping stages, declared in the order they are reached.
    /// </summary>
    public enum AppStatus
    {
        NotSignedIn,
        DetectingCustomerSite,
        SigningIntoMagellan,
        SignedIntoMagellan,
        GettingMappedDrives,
        MappingDrives,
        MappedDrives,
        FinishedWork,

        // The desktop app's names for these states. Names that mean one state share one value, so
        // ApplicationGlobalVari.SetStatusTo handles whichever name a caller sets.
        NOTSIGNEDIN = NotSignedIn,
        SIGNINSUCCESS = SignedIntoMagellan,
        FINISHED = FinishedWork,
        Finished = FINISHED,
        BUSY = 8,
        Starting = BUSY,
        LoadingDrives = BUSY,
        LoadingShares = BUSY,
        NEEDTOSIGNIN = 9,
        RequiresLogin = NEEDTOSIGNIN,
        SIGNINFAIL = 10,
        LoginNotSuccessfully = SIGNINFAIL,
        LoginAuthFailed = SIGNINFAIL,
        PROBLEM = 11,
        OFFLINE = 12,
        Offline = OFFLINE,
        NotConnected = OFFLINE,
        ERROR_NO_NETWORK = OFFLINE
    }
}
