/*
 * Checks platform-wide behaviour: what Start loads, which messages the filter accepts, decoding of
 * full and change data for each header version, version alarms driven by a packet's trailing text,
 * replay gating of timeline packets, the full-package listing, and the language resources. The
 * last test reads the source tree from disk, finding the repository root by walking up from the
 * test output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using United.DM.Framework.Contract;
using United.DM.Services;
using United.DM.Managers;
using Xunit;
using static United.DM.SDM.CbiPlatform.Tests.Fixture;

namespace United.DM.SDM.CbiPlatform.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void StartLoadsVersionsAlarmConfigAndLiveCbis()
        {
            var host = Start();
            var platform = host.Platform;
            Assert.Equal("2.3.3.1_0", platform.CbiSoftwareVersion);
            Assert.Equal(0x23030100u, platform.SwVersion);
            Assert.True(platform.CbiPlatformInitSuccess);
            Assert.Equal("D1.0.3", platform.CbiDataVersion);
            var x2 = platform.CBIIOAlarmConfig["X2_SW_VI"];
            // The four fields are compared as one array: cage address 4, board 2, bit 1, index 2.
            Assert.Equal(new uint[] { 4, 2, 1, 2 }, new[] { x2.CageAddress, x2.BoardNum, x2.BitId, x2.Index });
            Assert.Equal(3, platform.CBIIOAlarmConfig.Count);
            Assert.Equal("CBIA", platform.GetRealtimeCbiById("CBIA").Id);
            Assert.Equal("CBIB", platform.GetRealtimeCbiBySource("CBIB-2").Id);
            // IsAssignableFrom returns the object it checked, so this also proves the cast gives
            // the platform itself.
            Assert.Same(platform, Assert.IsAssignableFrom<ICbiVersionInfo>(platform));
        }

        [Fact]
        public void FilterAcceptsCbiTypesFromLogicWithRightCrcOnly()
        {
            var host = Start();
            // CRC32 trailer computed apart from the plug-in (zlib).
            var packet = "510000000F00000001550000000F050027F87233";
            // Turns the hex into bytes and filters a message from source CBIA-1 with the given
            // type and module.
            Func<uint, uint, string, bool> accepts = (type, module, hex) => host.Function.Filter(new Message
            {
                Type = type, Module = module, Source = "CBIA-1",
                Binary = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()
            });
            // Types 1 to 5 with module 1 all pass for a well-formed packet.
            Assert.All(new uint[] { 1, 2, 3, 4, 5 }, type => Assert.True(accepts(type, 1, packet)));
            Assert.False(accepts(0x99, 1, packet));
            // An unknown type, or a known type with module 7, is rejected.
            Assert.False(accepts(2, 7, packet));
            // Keeps the first 16 bytes and swaps in a trailer that differs only in its first byte,
            // so only the CRC is wrong.
            Assert.False(accepts(2, 1, packet.Substring(0, 32) + "26F87233"));
            // A lone type byte with no size or CRC is rejected.
            Assert.False(accepts(2, 1, "51"));
        }

        [Theory]
        [InlineData(V1)]
        [InlineData(V1Computed)]
        [InlineData(V2)]
        public void LiveFullAndChangeDataSetVariablesForEachHeaderVersion(uint swVersion)
        {
            var host = Start();
            // The platform reads headers in the same layout that Full and ChangeOf build for this
            // version.
            host.Platform.SwVersion = swVersion;
            var cbi = host.Platform.GetRealtimeCbiById("CBIA");
            var completed = 0;
            cbi.CbiUpdateCompleted += () => completed++;

            host.Send("realtime CBIA-1 2 1", Full(1, new[] { "SRA", "L1", "COM1_IN" }, swVersion: swVersion));
            // Set variables come out in Vars order: SRA 0, COM1_IN 12, L1 14.
            Assert.Equal(new[] { "SRA", "COM1_IN", "L1" }, cbi.GetAllVar().Where(v => v.Value).Select(v => v.Id));
            Assert.Equal(1, cbi.CurrentCycle);

            host.Send("realtime CBIA-1 2 1", ChangeOf(swVersion, 2, ("L1", 0), ("HMIB", 1)));
            Assert.Equal(new[] { "SRA", "HMIB", "COM1_IN" }, cbi.GetAllVar().Where(v => v.Value).Select(v => v.Id));
            // Both the full packet and the change packet end their cycle, so each raises the event
            // once.
            Assert.Equal(2, completed);

            // Another frame of the cycle that is not its last: no completion.
            host.Send("realtime CBIA-1 2 1", Full(2, new[] { "SRA" }, end: false, swVersion: swVersion));
            // With end false the marker byte is 0, so the count stays at 2.
            Assert.Equal(2, completed);
        }

        [Fact]
        public void PacketTextChecksDataAndSoftwareVersions()
        {
            var host = Start();
            // Sends a cycle-1 full packet carrying the given text and returns the newest status of
            // the given alarm id.
            Func<string, ulong, AlarmStatus> last = (text, id) =>
            {
                host.Send("realtime CBIA-1 2 1", Full(1, new string[0]), text);
                return host.Alarms().Last(a => a.AlarmId == id).AlarmStatus;
            };
            // Text matching the loaded data and software versions leaves both version alarms
            // canceled.
            Assert.Equal(AlarmStatus.CANCELED, last("D1.0.3 2.3.3.1_0", 0x2800000000000000));
            Assert.Equal(AlarmStatus.CANCELED, host.Alarms().Last(a => a.AlarmId == 0x3000000000000000).AlarmStatus);
            // Changing only the first word activates the first id, and changing only the second
            // word activates the other id.
            Assert.Equal(AlarmStatus.ACTIVE, last("D9.9.9 2.3.3.1_0", 0x2800000000000000));
            Assert.Equal(AlarmStatus.ACTIVE, last("D1.0.3 9.9.9.9_0", 0x3000000000000000));
            // Text holding only the matching data version cancels the first id again, while a
            // different one sets it active.
            Assert.Equal(AlarmStatus.CANCELED, last("D1.0.3", 0x2800000000000000));
            Assert.Equal(AlarmStatus.ACTIVE, last("D0.9.0", 0x2800000000000000));
        }

        [Fact]
        public void TimelinePacketsAreDecodedOnlyWhileReplayIsOn()
        {
            var host = Start();
            var cbi = host.Platform.GetTimelineCbiById("CBIA");
            host.Run(new[] { "replay off" });
            host.Send("timeline CBIA-1 2 1", Full(1, new[] { "L2" }));
            Assert.False(cbi.GetVar("L2").Value);
            host.Run(new[] { "replay on" });
            host.Send("timeline CBIA-1 2 1", Full(1, new[] { "L2" }));
            Assert.True(cbi.GetVar("L2").Value);
            // Timeline and realtime CBIs are separate objects, so replayed data leaves the live
            // value of L2 false.
            Assert.False(host.Platform.GetRealtimeCbiById("CBIA").GetVar("L2").Value);
            // Replayed change data raises no switch-over and hands on no live variables.
            host.Send("timeline CBIA-1 2 1", Full(2, new[] { "SRA_VOI" }));
            host.Send("timeline CBIA-1 2 1", Change(3, ("HMIA", 1)));
            host.Send("timeline CBIA-1 2 1", Change(4, ("HMIA", 0)));
            // Gives any asynchronous switch-over alarm time to appear before checking that none
            // did.
            System.Threading.Thread.Sleep(300);
            Assert.DoesNotContain(host.Alarms(), a => a.AlarmLevel == AlarmLevel.Info);
            Assert.Empty(host.Get<ICbiManager>().RealtimeCbiVar);
        }

        [Fact]
        public void FullPackageListsEveryVariableUnderTheMainSystem()
        {
            var host = Start();
            var message = new Message { Source = "CBIA-1", Binary = Full(1, new[] { "SRA", "L2" }) };
            // The result maps a system key to text. The key is "1" while only SRA is set and "2"
            // once SRB is set too.
            var result = host.Platform.HandleFullPackageData(new System.Collections.Generic.List<object> { message });
            // One line per variable, numbered from 1 in Vars order with a trailing space, so L2 at
            // index 15 becomes "16. L2=1 ".
            var lines = result["1"].Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(16, lines.Length);
            Assert.Equal("1. SRA=1 ", lines[0]);
            Assert.Equal("16. L2=1 ", lines[15]);

            message.Binary = Full(1, new[] { "SRA", "SRB" });
            Assert.Equal(new[] { "2" }, host.Platform.HandleFullPackageData(new System.Collections.Generic.List<object> { message }).Keys);
            // Change data yields an empty result.
            Assert.Empty(host.Platform.HandleFullPackageData(new System.Collections.Generic.List<object> { new Message { Source = "CBIA-1", Binary = Change(2, ("SRA", 0)) } }));
        }

        [Fact]
        public void PluginRegistersLanguageResourcesHoldingEveryKey()
        {
            var host = Start();
            var language = (Language)host.Get<ILanguage>();
            var culturable = Assert.Single(language.Registered);
            Assert.Same(host.Platform, culturable);
            // Two resource dictionaries are registered, and their paths are compared in this
            // order.
            Assert.Equal(new[] { "United.DM.SDM.CbiPlatform;component/Resources/zh-CN.xaml", "United.DM.SDM.CbiPlatform;component/Resources/en-US.xaml" }, culturable.resourcesList);
            var provider = Assert.Single(AnalyzeKeyParaManager.CultureProviders, p => p == host.Platform);
            Assert.Equal("CBIRK", provider.KeyHeader);

            var src = Path.Combine(FindRoot(), "src");
            // Collects each CBIRK_ key used in the .cs files under src and the .xml files under
            // src/Config. The pattern cannot end on an underscore, and two keys are added
            // explicitly.
            var used = Directory.GetFiles(src, "*.cs").Concat(Directory.GetFiles(Path.Combine(src, "Config"), "*.xml"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "CBIRK_[A-Za-z0-9_]*[A-Za-z0-9]").Cast<Match>().Select(m => m.Value))
                .Concat(new[] { "CBIRK_FaultType_1", "CBIRK_FaultType_2" }).Distinct().ToList();
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            foreach (var file in new[] { "zh-CN.xaml", "en-US.xaml" })
            {
                var keys = XElement.Load(Path.Combine(src, "Resources", file)).Elements().Select(e => (string)e.Attribute(x + "Key")).ToList();
                // Every used key must exist in both resource files, while extra keys in the files
                // are allowed.
                Assert.Empty(used.Except(keys));
            }
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "CbiPlatform.sln")))
            {
                // The trailing slash is trimmed first; otherwise GetDirectoryName would return the
                // same folder and the walk would not move up.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
