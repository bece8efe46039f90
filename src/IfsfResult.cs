/*
 * Defines a fixed set of string constants naming operation outcomes, so code that sets or compares
 * a result shares one spelling instead of repeating literals.
 */
namespace TelroLia
{
    /// <summary>
    /// These are const fields, so C# embeds their values in calling assemblies at compile time;
    /// changing a value needs those callers rebuilt.
    /// </summary>
    public static class IfsfResult
    {
        /// <summary>
        /// Each constant's value matches its field name exactly, so nameof gives the same text.
        /// </summary>
        public const string Success                = "Success";
        public const string PartialFailure         = "PartialFailure";
        public const string Failure                = "Failure";
        public const string TimeOut                = "TimeOut";
        public const string FailureCardExpired     = "FailureCardExpired";
        public const string EpsFailure             = "EpsFailure";
        public const string FailureInvalidTotal    = "FailureInvalidTotal";
        public const string CardReadFailure        = "CardReadFailure";
        public const string DeviceUnavailable      = "DeviceUnavailable";
        public const string Aborted                = "Aborted";
        public const string TimedOut               = "TimedOut";
        public const string FormatError            = "FormatError";
        public const string ParsingError           = "ParsingError";
        public const string ValidationError        = "ValidationError";
        public const string MissingMandatoryData   = "MissingMandatoryData";   
        public const string Logout = "Logout";
        public const string Busy = "Busy";
        public const string NoLogon = "NoLogon";
        public const string WrongConfiguration = "WrongConfiguration";
        public const string HostFailure = "HostFailure";
    }
}
