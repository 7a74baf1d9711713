/*
 * Tests the Wi-Fi power engine against FakeWifi, an in-memory IWifiPower713, and the check that
 * decides whether a chat question should carry computer data. The engine saves the current value
 * to its recovery file on Enable and writes 0, and on Restore writes the saved value back,
 * deleting the file only once the value reads back as written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    public class RepairsTests
    {
        sealed class FakeWifi : IWifiPower713
        {
            /// <summary>
            /// Values holds one setting per scheme GUID; IgnoreWrites turns Write into a no-op to
            /// imitate a write that does not take effect.
            /// </summary>
            public readonly Guid Scheme = Guid.NewGuid(); public readonly Dictionary<Guid, uint> Values = new Dictionary<Guid, uint>(); public bool IgnoreWrites;
            public Guid Current() => Scheme;
            /// <summary>
            /// Reading an unset scheme throws KeyNotFoundException, so each test seeds
            /// Values[Scheme] before building the engine.
            /// </summary>
            public uint Read(Guid scheme) => Values[scheme];
            public void Write(Guid scheme, uint value) { if (!IgnoreWrites) Values[scheme] = value; }
        }

        /// <summary>
        /// The recovery file sits in a subfolder that does not exist yet, so the engine has to
        /// create that folder to write it.
        /// </summary>
        static string TempFile() => Path.Combine(Path.GetTempPath(), "wifi-" + Guid.NewGuid().ToString("N"), "recovery.json");

        [Fact]
        public void WifiPerformanceIsRestoredToTheSavedValueOnce()
        {
            var power = new FakeWifi(); power.Values[power.Scheme] = 2; var file = TempFile();
            var engine = new WifiEngine713(power, file);
            engine.Enable();
            Assert.Equal(0u, power.Values[power.Scheme]);
            // A second Enable while a snapshot exists is refused, so the saved 2 cannot be
            // overwritten by the current 0.
            Assert.Throws<InvalidOperationException>(() => engine.Enable());
            engine.Restore();
            Assert.Equal(2u, power.Values[power.Scheme]);
            Assert.False(File.Exists(file));
            // Once the snapshot is gone, Restore answers with a message instead of throwing.
            Assert.Contains("нет", engine.Restore());
        }

        [Fact]
        public void UnconfirmedRestoreKeepsTheSnapshot()
        {
            var power = new FakeWifi(); power.Values[power.Scheme] = 1; var file = TempFile();
            var engine = new WifiEngine713(power, file);
            engine.Enable();
            power.IgnoreWrites = true;
            // The write is ignored, so the value read back stays 0 rather than the saved 1;
            // Restore throws and keeps the recovery file so a later retry can still use it.
            Assert.Throws<InvalidOperationException>(() => engine.Restore());
            Assert.True(File.Exists(file));
        }

        [Theory]
        [InlineData("Почему тормозит компьютер?", true)]
        [InlineData("мой ноутбук греется", true)]
        [InlineData("What is my PC doing", true)]
        [InlineData("Как оплатить подписку?", false)]
        [InlineData("programming", false)]
        [InlineData(null, false)]
        public void AssistantAttachesComputerDataOnlyForComputerQuestions(string text, bool expected) => Assert.Equal(expected, ChatIntent715.NeedsDiagnostics(text));
    }
}
