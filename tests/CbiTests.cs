/*
 * Checks the per-CBI queries: logic expressions and trees built over the variables, lookups by
 * index and id, change flags per cycle, and the programs manager that maps ids and sources to CBIs
 * and lists the communication variables. Values come from packets sent through the host, so
 * expression strings and tree node names carry each variable's current value in parentheses.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static United.DM.SDM.CbiPlatform.Tests.Fixture;

namespace United.DM.SDM.CbiPlatform.Tests
{
    public class CbiTests
    {
        [Fact]
        public void ExpressionsAndTreesFollowTheVariables()
        {
            var host = Start();
            var cbi = host.Platform.GetRealtimeCbiById("CBIA");
            host.Send("realtime CBIA-1 2 1", Full(1, new[] { "X1_SIG_VI" }));
            // Only X1_SIG_VI was set in cycle 1, so the expression for L1 shows 1 for it and 0 for
            // X2_SW_VI.
            Assert.Equal("X1_SIG_VI(1)*X2_SW_VI(0)", cbi.GetLogicExpression("L1").ExpressionStr);
            // Position 1 in the expression list is the instance stored for L2.
            Assert.Same(cbi.GetLogicExpression(1), cbi.GetLogicExpression("L2"));
            Assert.Equal(3, cbi.GetAllLogicExpression().Count);

            // The tree for L2 has a Pre branch and an After branch. Pre holds L1 and X3_TRK_VI,
            // with L1 expanded into its own two inputs, and After holds Y1_SIG_DO.
            var tree = cbi.GetLogicTree("L2");
            Assert.Equal("L2(0)", tree.Name);
            Assert.Equal(new[] { "Pre", "After" }, tree.Children.Select(c => c.Name));
            Assert.Equal(new[] { "L1(0)", "X3_TRK_VI(0)" }, tree.Children[0].Children.Select(c => c.Name));
            Assert.Equal(new[] { "X1_SIG_VI(1)", "X2_SW_VI(0)" }, tree.Children[0].Children[0].Children.Select(c => c.Name));
            Assert.Equal(new[] { "Y1_SIG_DO(0)" }, tree.Children[1].Children.Select(c => c.Name));
            // SRA has a tree whose name carries no value, while an unknown name gives null.
            Assert.Equal("SRA", cbi.GetLogicTree("SRA").Name);
            Assert.Null(cbi.GetLogicTree("NONE"));

            host.Send("realtime CBIA-1 2 1", Change(2, ("L2", 1)));
            // The tree fetched earlier renames itself after L2 changes, so the nodes read live
            // variable values rather than a copy.
            Assert.Equal("L2(1)", tree.Name);
        }

        [Fact]
        public void ExpressionOfElevenParametersShowsEachValue()
        {
            // Twelve boolean variables, P0 to P11; the expression sums P0 to P10 and P11 is its
            // target.
            var vars = Enumerable.Range(0, 12).Select(i => (ICbiVar)new CbiVar("P" + i, "CBIA", CbiVarType.BOOLEAN)).ToDictionary(v => v.Id);
            var expression = new LogicExpression(string.Join("+", Enumerable.Range(0, 11).Select(i => "P" + i)), "P11", vars, null);
            vars["P1"].Value = true;
            // Only P1 shows 1, and P10 still shows 0, so each value is tied to the whole name and
            // not to the P1 prefix.
            Assert.Equal("P0(0)+P1(1)+P2(0)+P3(0)+P4(0)+P5(0)+P6(0)+P7(0)+P8(0)+P9(0)+P10(0)", expression.ExpressionStr);
        }

        [Fact]
        public void VariableQueriesAnswerByIndexAndIdPerCycle()
        {
            var host = Start();
            var cbi = host.Platform.GetRealtimeCbiById("CBIB");
            // The count of 16 matches Fixture.Vars, whose order is also the index order.
            Assert.Equal(16, cbi.VarCount);
            Assert.Equal(Vars, cbi.GetAllVarArray().Select(v => v.Id));
            Assert.Same(cbi.GetVar("L1"), cbi.GetVar(14));
            Assert.Equal(14, cbi.GetVarIndex("L1"));
            Assert.Equal(-1, cbi.GetVarIndex("NONE"));
            // Index 16 is one past the last variable, so the lookup gives null.
            Assert.Null(cbi.GetVar(16));
            Assert.Null(cbi.GetVar("NONE"));

            host.Send("realtime CBIB-1 2 1", Full(1, new[] { "L1" }));
            // A first packet for cycle 1 marks L1 as changed.
            Assert.Equal(new[] { "L1" }, cbi.GetAllVar().Where(v => v.IsChanged).Select(v => v.Id));
            host.Send("realtime CBIB-1 2 1", Full(1, new[] { "L1", "L2" }));
            // A second packet in the same cycle adds L2, so the flags within one cycle build up.
            Assert.Equal(new[] { "L1", "L2" }, cbi.GetAllVar().Where(v => v.IsChanged).Select(v => v.Id));
            host.Send("realtime CBIB-1 2 1", Full(2, new[] { "L1", "L2" }));
            // Moving to cycle 2 with unchanged values clears every flag.
            Assert.DoesNotContain(cbi.GetAllVar(), v => v.IsChanged);

            // Reset brings the cycle back to 0 and every value back to false.
            cbi.Reset();
            Assert.Equal(0, cbi.CurrentCycle);
            Assert.DoesNotContain(cbi.GetAllVar(), v => v.Value);
        }

        [Fact]
        public void ProgramsManagerFindsCbisAndCommVariables()
        {
            var host = Start();
            var manager = host.Get<ICbiManager>();
            // The manager may finish initialising after Start returns, so this polls before
            // querying.
            Assert.True(WaitUntil(() => manager.CbiManagerInitSuccess));
            Assert.Equal(new[] { "CBIA", "CBIB" }, manager.GetCbiArray().Select(c => c.Id));
            Assert.Equal(new[] { "CBIA-1", "CBIA-2" }, manager.GetCbiById("CBIA").DataSource);
            Assert.Same(manager.GetCbiById("CBIA"), manager.GetCbiBySource("CBIA-2"));
            Assert.Same(manager.GetCbiById("CBIB"), manager.GetCbiBySource("CBIB-1"));
            // Lookups by source match whole source names, so the bare id gives null.
            Assert.Null(manager.GetCbiBySource("CBIA"));
            Assert.Null(manager.GetCbiById("CBIC"));
            // The manager keeps its own CBI objects, apart from the platform's realtime ones.
            Assert.NotSame(manager.GetCbiById("CBIA"), host.Platform.GetRealtimeCbiById("CBIA"));

            Assert.Equal(new[] { "COM1_IN" }, manager.Lst_CommInputVarStr);
            // 12 and 13 are the positions of COM1_IN and COM1_OUT in Fixture.Vars.
            Assert.Equal(new[] { 12 }, manager.Lst_CommInputIdx);
            Assert.Equal(new[] { "COM1_OUT" }, manager.Lst_CommOutputVarStr);
            Assert.Equal(new[] { 13 }, manager.Lst_CommOutputIdx);
            Assert.Equal("COM1_IN", manager.GetCommInputVarName(0));
            Assert.Equal("COM1_OUT", manager.GetCommOutputVarName(0));
            // There is only one output variable, so position 1 gives null.
            Assert.Null(manager.GetCommOutputVarName(1));
        }
    }
}
