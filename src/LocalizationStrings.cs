/*
 * Supplies fixed message text for configuration-file errors as public static strings.
 */
namespace TelroLia
{
    class LocalizationStrings
    {
        public LocalizationStrings()
        {

        }

        /// <summary>
        /// These are not readonly, so any caller can reassign these shared messages.
        /// </summary>
        public static string ConfigFileNotFound = "Configuration File Not Found";
        public static string InvalidConfigurationFile = "Invalid Configuration File";

    }


}
