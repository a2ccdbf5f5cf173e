/*
 * Declares the app's shared modes, the cashier session event strings and the update states.
 */
namespace Ixroto.Owner.Android
{
    public enum MobileMode
    {
        Login,
        Owner,
        CashierPos
    }

    /// <summary>String constants for the cashier session event kinds.</summary>
    public static class SessionEventKind
    {
        public const string Start = "start";
        public const string End = "end";
    }

    public enum RootKind
    {
        Login,
        Owner,
        Pos
    }

    public enum UpdateState
    {
        Idle,
        Available,
        Downloading,
        ReadyToInstall,
        UpToDate,
        Failed,
        Verifying,
        /// <summary>
        /// Ready aliases ReadyToInstall with value 3, so the two compare equal and ToString may
        /// return either name.
        /// </summary>
        Ready = ReadyToInstall
    }
}
