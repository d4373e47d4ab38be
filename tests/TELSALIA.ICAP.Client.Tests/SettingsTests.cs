/*
 * Checks the values a fresh settings object from the factory starts with, and the range each
 * numeric setter enforces by throwing ArgumentOutOfRangeException.
 */
using System;

using Xunit;

namespace TELSALIA.ICAP.Client.Tests {
    public class SettingsTests {
        [Fact]
        public void DefaultsSendREQMODPutWithPreviewTo1344() {
            IICAPSettings settings = new Factory().CreateSettings();
            Assert.Equal(1344, settings.Port);
            Assert.Equal("REQMOD", settings.Method);
            Assert.True(settings.Allow204 && settings.Preview && !settings.UsePost);
            Assert.Equal(0, settings.PreviewSizeInBytes);
            Assert.Equal(0, settings.MaximumScanSizeInBytes);
        }

        [Fact]
        public void SettersRejectOutOfRangeValues() {
            IICAPSettings settings = new Factory().CreateSettings();
            // Both ends of 0..65535 are accepted; only values outside that range throw.
            settings.Port = 0;
            settings.Port = 65535;
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.Port = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.Port = 65536);
            // Zero is the default for the two size settings, so only negative values are refused
            // for these.
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.MaximumScanSizeInBytes = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.PreviewSizeInBytes = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.ConnectionTimeoutInMs = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.ResponseBodySizeLimit = -1);
        }
    }
}
