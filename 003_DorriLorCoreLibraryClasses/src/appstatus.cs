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
        FinishedWork

    }
}
