/*
 * Checks ConfigSettings against the test project's app settings: present values come back as
 * string, int or double, while a missing key, an empty value, or text that does not parse as the
 * requested type throws a plain Exception whose message names the key.
 */
using System;
using Xunit;

namespace Sellerix.Bundles.AWS.S3.Tests
{
    public class ConfigSettingsTests
    {
        [Fact]
        public void PresentValuesAreReturnedAndParsed()
        {
            Assert.Equal("abc", ConfigSettings.GetStringFromAppSetting("TextSetting"));
            Assert.Equal(42, ConfigSettings.GetIntFromAppSetting("IntSetting"));
            Assert.Equal(12.5, ConfigSettings.GetDoubleFromAppSetting("FractionSetting"));
        }

        [Fact]
        public void MissingEmptyOrUnparsableValuesThrowNamingTheKey()
        {
            void Fails(Action read, string key) =>
                Assert.Equal("Invalid or missing appSetting, " + key, Assert.Throws<Exception>(read).Message);

            Fails(() => ConfigSettings.GetStringFromAppSetting("NoSuchSetting"), "NoSuchSetting");
            Fails(() => ConfigSettings.GetStringFromAppSetting("EmptySetting"), "EmptySetting");
            // The same fraction that reads as a double fails when read as an int.
            Fails(() => ConfigSettings.GetIntFromAppSetting("FractionSetting"), "FractionSetting");
            Fails(() => ConfigSettings.GetDoubleFromAppSetting("TextSetting"), "TextSetting");
        }
    }
}
