/*
 * Drives the plug-in through a host with hex-encoded realtime and timeline packets and checks the
 * alarm list that results. Each test starts its own host, sends full or change data per source and
 * cycle, then reads the last alarm entry with a given id to see whether it is active or canceled.
 * The loop-code test also builds a second platform by hand, so that an alarm written to the
 * database beforehand is restored. Two tests depend on wall-clock waits for timed behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using United.DM.Contract;
using United.DM.Framework.Contract;
using United.DM.Model;
using United.DM.Services;
using Xunit;
using static United.DM.SDM.CbiPlatform.Tests.Fixture;

namespace United.DM.SDM.CbiPlatform.Tests
{
    public class AlarmTests
    {
        /// <summary>
        /// Both ids are compared raw against AlarmId; nothing here reads meaning from their bits.
        /// </summary>
        private const ulong SyncAlarm = 0x2C00000000000000, X3Alarm = 0x1FFC081200000340;

        [Fact]
        public void TimelineSyncAlarmRisesWhenAAndBDisagreeOverTwoCycles()
        {
            var host = Start();
            // Timeline packets are only decoded while replay is on, so without this command the
            // sync alarm would never change.
            host.Run(new[] { "replay on" });
            AlarmStatus? last = null;
            void Send(string source, byte[] packet)
            {
                host.Send("timeline " + source + " 2 1", packet);
                // Holds the status of the newest sync alarm entry after each packet, or null while
                // none has been raised.
                last = host.Alarms().LastOrDefault(a => a.AlarmId == SyncAlarm)?.AlarmStatus;
            }
            Send("CBIA-1", Full(1, new[] { "L1" }));
            Send("CBIB-1", Full(1, new string[0]));
            // A has L1 set and B does not, but after a single cycle of disagreement the alarm is
            // still canceled.
            Assert.Equal(AlarmStatus.CANCELED, last);
            // L1 is left out of the change data: it keeps its value over the second cycle.
            Send("CBIA-1", Change(2, ("COM1_OUT", 0)));
            // A reaches cycle 2 still holding L1 = 1 while B holds 0, so the difference now spans
            // two cycles and the alarm turns active.
            Assert.Equal(AlarmStatus.ACTIVE, last);
            Send("CBIB-1", Change(2, ("COM1_OUT", 0)));
            Assert.Equal(AlarmStatus.ACTIVE, last);
            Send("CBIA-1", Change(3, ("L1", 0)));
            // Clearing L1 on A makes the two systems agree again, which cancels the alarm.
            Assert.Equal(AlarmStatus.CANCELED, last);
        }

        [Fact]
        public void InputSyncAlarmRisesWhileAgreeUbIsSetAndCancelsOnAgreement()
        {
            var host = Start();
            host.Send("realtime CBIA-1 2 1", Full(1, new string[0]));
            host.Send("realtime CBIB-1 2 1", Full(1, new string[0]));
            host.Send("realtime CBIA-1 2 1", Change(2, ("X3_TRK_VI", 1)));
            // A's X3_TRK_VI now differs from B's, but without AGREE_UB set no active X3 alarm
            // appears.
            Assert.DoesNotContain(host.Alarms(), a => a.AlarmId == X3Alarm && a.AlarmStatus == AlarmStatus.ACTIVE);

            host.Send("realtime CBIA-1 2 1", Change(3, ("AGREE_UB", 1)));
            var active = host.Alarms().Last(a => a.AlarmId == X3Alarm);
            Assert.Equal(AlarmStatus.ACTIVE, active.AlarmStatus);
            // The description must contain both given fragments, which are built from the cages
            // and collected values of the input that differs.
            Assert.Contains("A系扩展机笼1、B系扩展机笼1", active.Description);
            Assert.Contains("A系采集为1，B系采集为0", active.Description);

            // Once B collects the same value, the next A cycle that still has AGREE_UB set cancels
            // the alarm.
            host.Send("realtime CBIB-1 2 1", Change(3, ("X3_TRK_VI", 1)));
            host.Send("realtime CBIA-1 2 1", Change(4, ("AGREE_UB", 1)));
            Assert.Equal(AlarmStatus.CANCELED, host.Alarms().Last(a => a.AlarmId == X3Alarm).AlarmStatus);
        }

        [Fact]
        public void LoopCodeAlarmsAreRestoredMatchedAndLostAfterFiveSeconds()
        {
            var host = Start();
            const ulong restored = 0x420000010000000A, reported = 0x420000020000000B;
            // Puts an active loop-code alarm in the database before the new platform starts, so
            // that its CBIs can restore it.
            host.Get<IDataAccessManager>().GetDataAccess().WriteRecordToDatabase(new AlarmOnActiveRecord { AlarmId = restored },
                DatabaseInnerType.SdmProject, TableName.ALARM_ONACTIVE, WriteWay.Append);
            // A restart: the new plug-in's CBIs restore the active loop-code alarm.
            var platform = new CbiPlatform();
            var handed = new List<string>();
            // Each call is flattened to one string of FaultLoopID/FaultType=value entries ordered
            // by loop id, so whole calls can be compared.
            platform.OnLoopCodeAlarmStatusChangeForCsmHandle = alarms => handed.Add(string.Join(",",
                alarms.OrderBy(a => a.Key.loopCodeAlarmStruct.FaultLoopID).Select(a => $"{a.Key.loopCodeAlarmStruct.FaultLoopID}/{a.Key.loopCodeAlarmStruct.FaultType}={a.Value}")));
            Assert.True(WaitUntil(() => platform.CbiPlatformInitSuccess));

            // Type 0x53 payload with a two-byte count of 2, followed by two three-byte entries;
            // the handed string asserted below reads them as loop 10 with fault type 1 and loop 11
            // with fault type 2.
            var loops = Packet(0x53, BigEndian(2, 2).Concat(new byte[] { 10, 0, 1, 11, 0, 2 }));
            platform.OnRealtimeMessageArrive(new Message { Source = "CBIA-1", Binary = loops });
            // Only the reported alarm is Active; the restored one is not in that state at this
            // point.
            Assert.Equal(new[] { reported }, host.Alarms().Where(a => a.AlarmStatus == AlarmStatus.Active).Select(a => a.AlarmId));
            Assert.Equal(new[] { "10/1=True,11/2=True" }, handed);

            // Waits just past five seconds, so that the next packet finds both loop-code alarms
            // expired.
            Thread.Sleep(5200);
            platform.OnRealtimeMessageArrive(new Message { Source = "CBIA-1", Binary = Full(1, new string[0]) });
            // Sorting by id makes the check independent of the order in which the two alarms
            // turned LostActive.
            Assert.Equal(new[] { restored, reported }, host.Alarms().Where(a => a.AlarmStatus == AlarmStatus.LostActive).Select(a => a.AlarmId).OrderBy(i => i));
            Assert.Equal("10/1=False,11/2=False", handed.Last());
        }

        [Fact]
        public void HmiSwitchOverWhileSraVoiIsSetGivesActiveAndLostActiveInfo()
        {
            var host = Start();
            // Cycle 1 sets SRA_VOI; cycle 2 adds HMIA; cycle 3 clears SRA_VOI and sets HMIB, which
            // is the switch-over.
            host.Send("realtime CBIA-1 2 1", Full(1, new[] { "SRA_VOI" }));
            host.Send("realtime CBIA-1 2 1", Full(2, new[] { "SRA_VOI", "HMIA" }));
            host.Send("realtime CBIA-1 2 1", Full(3, new[] { "HMIA", "HMIB" }));
            // The Info alarms arrive asynchronously, so this polls for two. The sleep that follows
            // gives a third entry time to appear before the snapshot is taken.
            Assert.True(WaitUntil(() => host.Alarms().Count(a => a.AlarmLevel == AlarmLevel.Info) == 2));
            Thread.Sleep(300);
            var info = host.Alarms().Where(a => a.AlarmLevel == AlarmLevel.Info).ToList();
            Assert.Equal("Active LostActive", string.Join(" ", info.Select(a => a.AlarmStatus)));
            Assert.All(info, a => Assert.Equal(0x2000000000000038UL, a.AlarmId));
            Assert.All(info, a => Assert.Equal("(CBIRK_HMIHostAndBackupFormat|CBIA|HMIA|(CBIRK_HMIBackup)|(CBIRK_HMIHost))", a.Description));
        }
    }
}
