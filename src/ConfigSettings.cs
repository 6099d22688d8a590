/*
 * Reads required values from the application's appSettings section and fails fast: a missing,
 * empty or unparsable value throws a plain Exception naming the key. The typed readers call the
 * string reader first, so its missing-value check also applies to them.
 */
using System;
using System.Configuration;

namespace Sellerix.Bundles.AWS.S3
{
    public static class ConfigSettings
    {
        private const string AppSettingErrorMessage = "Invalid or missing appSetting, ";
        public static string GetStringFromAppSetting(string appSettingName)
        {
            string setting = ConfigurationManager.AppSettings[appSettingName];

            // Empty is treated like absent, so for key AWSBucketName the message reads "Invalid or
            // missing appSetting, AWSBucketName".
            if (string.IsNullOrEmpty(setting))
            {
                throw new Exception(AppSettingErrorMessage + appSettingName);
            }

            return setting;
        }

        public static double GetDoubleFromAppSetting(string appSettingName)
        {
            // Parsing uses the current culture's number format.
            if (!double.TryParse(GetStringFromAppSetting(appSettingName), out var setting))
            {
                throw new Exception(AppSettingErrorMessage + appSettingName);
            }

            return setting;
        }

        public static int GetIntFromAppSetting(string appSettingName)
        {
            // Text such as "12.5" fails to parse and throws the same message as a missing key.
            if (!int.TryParse(GetStringFromAppSetting(appSettingName), out var setting))
            {
                throw new Exception(AppSettingErrorMessage + appSettingName);
            }

            return setting;
        }
    }
}
