/*
 * Checks what the plug-in hands on after decoding: changed variables given to the programs manager
 * at the end of a live cycle, database records for changed system, input and output variables,
 * log-download text per frame, and fault state from field error data. Records are written
 * asynchronously, so tests poll the database with WaitUntil before reading it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using United.DM.Contract;
using United.DM.Model;
using Xunit;
using static United.DM.SDM.CbiPlatform.Tests.Fixture;

namespace United.DM.SDM.CbiPlatform.Tests
{
    public class RecordTests
    {
        [Fact]
        public void LiveEndFrameHandsChangedVariablesToTheProgramsManager()
        {
            var host = Start();
            var manager = host.Get<ICbiManager>();
            var refreshed = new List<RealtimeCbiVar>();
            manager.OnRefreshRealtimeVar += list => refreshed.AddRange(list);
            host.Send("realtime CBIB-1 2 1", Full(1, new string[0]));
            host.Send("realtime CBIB-1 2 1", Full(2, new[] { "HMIB", "L2" }, end: false));
            // Cycle 1 is a baseline, and the cycle-2 frame without the end marker hands on nothing
            // yet.
            Assert.Empty(refreshed);
            host.Send("realtime CBIB-1 2 1", Full(2, new[] { "HMIB", "L2" }));
            // The end frame hands on the two variables that went from 0 to 1, in Vars order.
            Assert.Equal(new[] { "HMIB CBIB 0-->1 1", "L2 CBIB 0-->1 1" }, refreshed.Select(v => $"{v.CodeName} {v.SubSystem} {v.Status} {v.VarValue}"));
            // The manager keeps the same objects it raised, not copies.
            Assert.Same(manager.RealtimeCbiVar[0], refreshed[0]);
        }

        [Fact]
        public void ChangedSystemInputAndOutputVariablesAreRecorded()
        {
            var host = Start();
            host.Send("realtime CBIA-1 2 1", Change(1, ("SRB", 0), ("X1_SIG_VI", 0), ("Y1_SIG_DO", 0), ("L1", 0)));
            // The output table gains one record per packet here, so the count is polled after each
            // one.
            Assert.True(WaitUntil(() => host.Records(TableName.BI_STAR_OUTPUT).Count == 1));
            host.Send("realtime CBIA-1 2 1", Change(2, ("SRB", 1), ("X1_SIG_VI", 1), ("Y1_SIG_DO", 1), ("L1", 1)));
            Assert.True(WaitUntil(() => host.Records(TableName.BI_STAR_OUTPUT).Count == 2));

            var stat = host.Records(TableName.CBI_STAT).Cast<CbiStatLogRecord>().Last();
            // The newest statistics record is SRB going from 0 to 1, and it must carry a non-empty
            // duration.
            Assert.Equal("CBIA SRB 0-->1", $"{stat.SubSystem} {stat.VarName} {stat.Status}");
            Assert.NotEmpty(stat.Duration);
            var input = host.Records(TableName.BI_STAR_COLLECT_INPUT).Cast<BiStarCollectRecord>().Last();
            // Input type and class are stored as resource-key placeholders, not as translated
            // text.
            Assert.Equal("X1_SIG_VI 0-->1 (CBIRK_CbiVarCollectInputType_VI) (CBIRK_CbiVarClass_Signal)", $"{input.PortId} {input.Status} {input.CollectInputType} {input.IOType}");
            var output = host.Records(TableName.BI_STAR_OUTPUT).Cast<IOutputRecord>().Last();
            Assert.Equal("Y1_SIG_DO 0-->1 (CBIRK_CbiVarClass_Signal)", $"{output.PortId} {output.Status} {output.IOType}");
            Assert.Equal(2, host.Records(TableName.CBI_STAT).Count);
        }

        [Fact]
        public void LogDownloadWritesOneTimeLinePerFrameBeforeItsChanges()
        {
            var host = Start();
            var texts = new List<string>();
            host.Get<ICbiManager>().OnRefreshLogDownloadVar += (key, text) => texts.Add(key + ":" + text);
            host.Send("log CBIA-1", Full(1, new[] { "SRA" }));
            host.Send("log CBIA-1", Full(2, new[] { "SRA", "HMIA", "L2" }));
            host.Send("log CBIA-1", Change(3, ("SRA", 1), ("L1", 1)));
            Assert.Equal(3, texts.Count);
            // The cycle-2 frame lists only what differs from cycle 1: HMIA (number 6) and L2
            // (number 16). SRA stays at 1, so it is left out.
            Assert.Matches(@"^CBIA:\S+ \S+  \[2\]  更新：\r\n6\. HMIA=1\r\n16\. L2=1\r\n$", texts[1]);
            // The change packet sets SRA to 1 again, which is no change, so only L1 (number 15) is
            // listed.
            Assert.Matches(@"^CBIA:\S+ \S+  \[3\]  更新：\r\n15\. L1=1\r\n$", texts[2]);
            Assert.Equal("CBIA", Assert.Single(host.Get<ICbiManager>().LogDownloadCbiVar).Key);
        }

        [Fact]
        public void FieldErrorDataSetsAndClearsFaults()
        {
            var host = Start();
            var cbi = host.Platform.GetRealtimeCbiById("CBIA");
            var completed = 0;
            ((Cbi)cbi).CbiErrorInfoCompleted += () => completed++;
            // Judging by the asserts, each four-byte entry is cage, kind (0 cage, 1 input, 2
            // output), bit, state. Here output bit 0 of cage 4 is set.
            host.Send("realtime CBIA-1 2 1", Packet(0x81, new byte[] { 4, 2, 0, 1 }));
            Assert.True(cbi.GetOutputBitError(4, 0).IsError);
            // Sets cage 2 and input bit 1 of cage 2, clears output bit 0 of cage 4, and names cage
            // 9, which has no entry and so yields no error object.
            host.Send("realtime CBIA-1 2 1", Packet(0x81, new byte[] { 9, 0, 0, 1, 2, 0, 0, 1, 2, 1, 1, 1, 4, 2, 0, 0 }));
            Assert.Equal(2, completed);

            // Fourteen error entries, indexed 0 to 13. Cage 2 is index 0, input bit 1 of cage 2 is
            // index 2, and output bit 0 of cage 4 is index 12.
            Assert.Equal(14, cbi.ErrorCount);
            Assert.Equal(Enumerable.Range(0, 14), cbi.GetAllError().Select(e => e.Index));
            Assert.Equal(new[] { "0x02", "0x02_I1" }, cbi.GetAllError().Where(e => e.IsError).Select(e => e.Id));
            Assert.Same(cbi.GetCageError(2), cbi.GetError(0));
            Assert.Same(cbi.GetInputBitError(2, 1), cbi.GetError(2));
            Assert.Same(cbi.GetOutputBitError(4, 0), cbi.GetError("0x04_O0"));
            Assert.Equal(12, cbi.GetError("0x04_O0").Index);
            Assert.Null(cbi.GetCageError(9));
            // Input bit 4 of cage 2 has no entry, so the lookup gives null.
            Assert.Null(cbi.GetInputBitError(2, 4));
        }
    }
}
