/*
 * Pins down how Option turns setup's command-line switches into its Install, Silent and Uninstall
 * flags, judged only through those three properties. The cases expect switches to match with '/',
 * '-' or '\' in front or with no prefix, in any letter case, and a silent switch to imply an
 * install.
 */
using Examples.Bootstrapper;
using Xunit;

namespace BluetoothUtility.Tests.Bootstrapper
{
    public class OptionTests
    {
        /// <summary>
        /// Each of these spellings is expected to set Install as well as Silent, so a quiet run
        /// needs no separate install switch.
        /// </summary>
        [Theory]
        [InlineData("/silent")]
        [InlineData("-quiet")]
        [InlineData("/Q")]
        [InlineData(@"\s")]
        public void ASilentSwitchInstallsSilently(string arg)
        {
            var option = new Option(new[] { arg });

            Assert.True(option.Install);
            Assert.True(option.Silent);
            Assert.False(option.Uninstall);
        }

        [Theory]
        [InlineData("/install")]
        [InlineData("-Package")]
        [InlineData("/update")]
        [InlineData("auto")]
        public void AnInstallSwitchInstallsWithTheWindowShown(string arg)
        {
            var option = new Option(new[] { arg });

            Assert.True(option.Install);
            Assert.False(option.Silent);
            Assert.False(option.Uninstall);
        }

        /// <summary>
        /// Uninstall must not set Install, while a silent switch beside it still sets Silent.
        /// </summary>
        [Fact]
        public void UninstallIsSetAloneOrBesideASilentSwitch()
        {
            var alone = new Option(new[] { "/uninstall" });
            var silent = new Option(new[] { "-UNINSTALL", "/quiet" });

            Assert.True(alone.Uninstall);
            Assert.False(alone.Install);
            Assert.True(silent.Uninstall);
            Assert.True(silent.Silent);
        }

        [Fact]
        public void ASwitchRepeatedWithAnotherPrefixCountsOnce()
        {
            var option = new Option(new[] { "/q", "-Q", "/install", "install" });

            Assert.True(option.Install);
            Assert.True(option.Silent);
        }

        /// <summary>
        /// Arguments that match no switch are ignored and leave all three flags false.
        /// </summary>
        [Fact]
        public void NoKnownSwitchLeavesEveryChoiceToTheUser()
        {
            var option = new Option(new[] { "/log", "setup.log" });

            Assert.False(option.Install);
            Assert.False(option.Uninstall);
            Assert.False(option.Silent);
        }
    }
}
