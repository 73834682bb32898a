/*
 * Tests the pure rules behind the nameplates one at a time: call-sign text, colour hex, rich-text
 * checks, plate geometry, the EMP hiding decisions, the ledger that borrows and returns
 * visible-character and extra-info settings, and the reflection bridge to the EMP handler.
 * FakeSink implements IBorrowSink over plain ints and counts every write, so a test can tell a
 * write from a no-op. The nested Handler-like classes are the type shapes that TryBind is probed
 * with. EmpGuardAttemptTests drives Plugin's retry timing with a temporary config path and a
 * captured console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SelroTra.HelldiversTag.Tests;

public class RuleTests
{
    [Fact]
    public void CallSign_TakesTheFirstAsciiLetterPastTags_AndClampsTheDigit()
    {
        // "<b>kay" skips the tag, upper-cases k and clamps 12 down to 9. In "émile" the é is not
        // ASCII, so m is used and 0 is raised to 1. An unclosed "<" still lets the y through, and
        // with no letter at all, or null, the result is P.
        Assert.Equal("K9", CallSign.Text("<b>kay", 12));
        Assert.Equal("M1", CallSign.Text("émile", 0));
        Assert.Equal('Y', CallSign.Letter("<7y"));
        Assert.Equal('P', CallSign.Letter("<b>42"));
        Assert.Equal('P', CallSign.Letter(null));
        Assert.Equal('3', CallSign.Digit(3));
    }

    [Fact]
    public void TagPalette_ForcesOpaqueAccent_FallsBack_AndClampsFillAndBytes()
    {
        // Alpha 0.2 is ignored and the glyph is forced opaque (FF). NaN and alpha 0.01 both give
        // FallbackGlyph. The fill alpha comes from the fill value: 0.55 gives 8C, 1.4 is clamped
        // to 1, and -0.2 and NaN give 0. In FromRgba, -1 becomes 00 and 0.5 becomes 80, and Byte
        // clamps 2 to FF.
        Assert.Equal("#FF8000FF", TagPalette.Glyph(1f, 0.5f, 0f, 0.2f));
        Assert.Equal(TagPalette.FallbackGlyph, TagPalette.Glyph(float.NaN, 0f, 0f, 1f));
        Assert.Equal(TagPalette.FallbackGlyph, TagPalette.Glyph(1f, 0f, 0f, 0.01f));
        Assert.Equal("#4724008C", TagPalette.Fill(1f, 0.5f, 0f, 1f, 0.55f).ToHex());
        Assert.Equal(1f, TagPalette.Fill(1f, 0.5f, 0f, 1f, 1.4f).A);
        Assert.Equal("#47240000", TagPalette.Fill(1f, 0.5f, 0f, 1f, -0.2f).ToHex());
        Assert.Equal(0f, TagPalette.Fill(1f, 0.5f, 0f, 1f, float.NaN).A);
        Assert.Equal("#FF000080", TagPalette.FromRgba(1f, -1f, 0f, 0.5f));
        Assert.Equal("FF", TagPalette.Byte(2f));
    }

    [Fact]
    public void TagText_Compose_WrapsInColour_FallsBackOnEmptyGlyph_AndOnLength()
    {
        // An empty glyph falls back to #E6E8E0FF, and empty text stays empty. A 61-character
        // colour is not wrapped at all, so the bare call sign comes back.
        Assert.Equal("<color=#FF8000FF>K2</color>", TagText.Compose("K2", "#FF8000FF"));
        Assert.Equal("<color=#E6E8E0FF>K2</color>", TagText.Compose("K2", ""));
        Assert.Equal("", TagText.Compose("", "#FF8000FF"));
        Assert.Equal("K2", TagText.Compose("K2", "#" + new string('F', 60)));
    }

    [Fact]
    public void TagText_IsWellFormed_AcceptsOnlyBalancedHexColourTagsInPrintableAscii()
    {
        // Hex digits may be either case. The rejected texts cover: empty, a named colour, non-hex
        // digits, ten digits, any other tag, an empty tag, a close before an open, an unclosed
        // colour, an unterminated tag, a newline, and the non-ASCII ².
        Assert.True(TagText.IsWellFormed("x <color=#ff8000FF>K2</color>"));
        foreach (string text in new[] { "", "<color=red>K2</color>", "<color=#FF8000GG>K2</color>", "<color=#FF8000FF00>K2</color>",
            "<b>K2</b>", "<>K2", "K2</color><color=#FF8000FF>", "<color=#FF8000FF>K2",
            "<color=#FF8000FF K2", "<color=#FF8000FF>K2</color>\n", "<color=#FF8000FF>K²</color>" })
        {
            Assert.False(TagText.IsWellFormed(text), text);
        }
    }

    [Fact]
    public void TagText_TryLocateCallSign_FindsItAtTheEndOfTheFirstLine_PastPadding()
    {
        // Trailing spaces before the newline are skipped, so K2 is found at index 4. The second
        // case passes even with x after the control run, so the first line must end inside that
        // run. A K2 that is not last on the first line fails with -1, and K2 on a later line does
        // not count.
        Assert.True(TagText.TryLocateCallSign("Kay K2  \nmore", "K2", out int start));
        Assert.Equal(4, start);
        Assert.True(TagText.TryLocateCallSign("K2\u00A0\t\0\rx", "K2", out start));
        Assert.Equal(0, start);
        Assert.False(TagText.TryLocateCallSign("K2 x\nK2", "K2", out start));
        Assert.Equal(-1, start);
        Assert.False(TagText.TryLocateCallSign("K\nK2", "K2", out _));
        Assert.False(TagText.TryLocateCallSign("   ", "K2", out _));
        Assert.False(TagText.TryLocateCallSign("K2", "", out _));
    }

    [Fact]
    public void PlateLayout_BuildsFiveBoxesAroundTheRun_OnlyWithRoomAboveAndBelow()
    {
        // With a 2×1 run, the fill reaches 0.06 out on three sides and 0.29 past the right edge.
        // The outer box adds 0.3 more on the left and 0.13 above and below, and the three bars
        // fill the gaps in between.
        var bounds = new Box(0f, 0f, 2f, 1f);
        Assert.True(PlateLayout.TryCompose(GlyphRun.Free(0, bounds, 0, 2), out PlateParts parts));
        AssertBox(parts.Fill, -0.06f, -0.06f, 2.29f, 1.06f);
        AssertBox(parts.Outer, -0.36f, -0.13f, 2.36f, 1.13f);
        AssertBox(parts.Top, -0.06f, 1.06f, 2.36f, 1.13f);
        AssertBox(parts.Right, 2.29f, -0.13f, 2.36f, 1.06f);
        AssertBox(parts.Bottom, -0.06f, -0.13f, 2.29f, -0.06f);

        // Room of 0.13 above and below is enough, while 0.12 on either side fails, matching the
        // outer box's 0.13 overhang. On failure parts is reset to default. Zero-height,
        // zero-width, infinite and 2e6-wide bounds are all refused.
        Assert.True(PlateLayout.TryCompose(new GlyphRun(0, bounds, 0, 0.13f, 0.13f, 2), out _));
        Assert.False(PlateLayout.TryCompose(new GlyphRun(0, bounds, 0, 0.12f, 1f, 2), out parts));
        Assert.Equal(default(PlateParts), parts);
        Assert.False(PlateLayout.TryCompose(new GlyphRun(0, bounds, 0, 1f, 0.12f, 2), out _));
        Assert.False(PlateLayout.TryCompose(new GlyphRun(0, bounds, 0, float.NaN, 1f, 2), out _));
        Assert.False(PlateLayout.TryCompose(GlyphRun.Free(0, new Box(0f, 1f, 2f, 1f), 0, 2), out _));
        Assert.False(PlateLayout.TryCompose(GlyphRun.Free(0, new Box(2f, 0f, 2f, 1f), 0, 2), out _));
        Assert.False(PlateLayout.TryCompose(GlyphRun.Free(0, new Box(0f, 0f, float.PositiveInfinity, 1f), 0, 2), out _));
        Assert.False(PlateLayout.TryCompose(GlyphRun.Free(0, new Box(0f, 0f, 2e6f, 1f), 0, 2), out _));
    }

    /// <summary>
    /// Compares each edge with a tolerance of 0.001, since the offsets are float sums.
    /// </summary>
    private static void AssertBox(Box box, float left, float bottom, float right, float top)
    {
        Assert.Equal(left, box.Left, 0.001f);
        Assert.Equal(bottom, box.Bottom, 0.001f);
        Assert.Equal(right, box.Right, 0.001f);
        Assert.Equal(top, box.Top, 0.001f);
    }

    [Fact]
    public void EmpPolicy_Scope_AndSkipHide_HideOnlyUnderEmpWithHidingOn_ForTeammates()
    {
        // Each predicate is true only for the combination in its first assertion. HidePrefix also
        // needs a non-zero third argument.
        Assert.True(EmpPolicy.HidePrefix(true, true, 3));
        Assert.False(EmpPolicy.HidePrefix(true, true, 0));
        Assert.False(EmpPolicy.HidePrefix(true, false, 3));
        Assert.False(EmpPolicy.HidePrefix(false, true, 3));
        Assert.True(EmpPolicy.HideExtraInfo(true, true));
        Assert.False(EmpPolicy.HideExtraInfo(true, false));
        Assert.False(EmpPolicy.HideExtraInfo(false, true));

        Assert.True(EmpMarkerVisibility.SkipHide(true, false, true));
        Assert.False(EmpMarkerVisibility.SkipHide(false, false, true));
        Assert.False(EmpMarkerVisibility.SkipHide(true, true, true));
        Assert.False(EmpMarkerVisibility.SkipHide(true, false, false));

        Assert.True(Scope.AppliesTo(true, false));
        Assert.False(Scope.AppliesTo(true, true));
        Assert.False(Scope.AppliesTo(false, false));
    }

    [Fact]
    public void ExtraInfoGuard_ReshowsOnlyARowItHidItself()
    {
        // Without a hide of its own the guard never asks to show the row. After it hides the row,
        // a step with (true, false) changes nothing, and (false, false) asks for visible and
        // clears HiddenByUs. A step with (false, true) after a hide returns true and clears
        // HiddenByUs, but does not ask for visible.
        var guard = new ExtraInfoGuard();
        Assert.False(guard.Step(true, false, out _, out _));
        Assert.False(guard.Step(false, false, out _, out bool setVisible));
        Assert.False(setVisible);

        Assert.True(guard.Step(true, true, out bool setHidden, out setVisible));
        Assert.True(setHidden && !setVisible && guard.HiddenByUs);
        Assert.False(guard.Step(true, false, out _, out _));
        Assert.True(guard.Step(false, false, out setHidden, out setVisible));
        Assert.True(setVisible && !setHidden && !guard.HiddenByUs);

        guard.Step(true, true, out _, out _);
        Assert.True(guard.Step(false, true, out _, out setVisible));
        Assert.False(setVisible || guard.HiddenByUs);
    }

    [Fact]
    public void BorrowLedger_TickWindow_SavesOnceWritesOnChange_AndRestoresEachHalfWhenAccepted()
    {
        // The window is first = 4 and max = 4 + 2 = 6, costing two writes, and a repeat tick
        // writes nothing. When First drifts to 1, the next tick writes 4 back, and the saved 0 and
        // 99999 stay from the first save.
        var sink = new FakeSink { First = 0, Max = 99999 };
        var ledger = new BorrowLedger();
        ledger.TickWindow(sink, true, true, 4, 2);
        Assert.Equal((4, 6, 2), (sink.First, sink.Max, sink.Writes));
        ledger.TickWindow(sink, true, true, 4, 2);
        Assert.Equal(2, sink.Writes);
        sink.First = 1;
        ledger.TickWindow(sink, true, true, 4, 2);
        Assert.Equal((4, 3, 0, 99999), (sink.First, sink.Writes, ledger.WindowSavedFirst, ledger.WindowSavedMax));

        // With (true, true), release keeps both halves held. A tick with false as the second flag
        // leaves the external values 2 and 7 alone. Later releases restore each half only while
        // its applied value still stands: First (4) returns to 0 at once, while Max (7, not 6)
        // stays held until it is set back to 6.
        ledger.ReleaseWindowWhenHidingEnds(sink, true, true);
        Assert.True(ledger.FirstHeld && ledger.MaxHeld);
        sink.First = 2;
        sink.Max = 7;
        ledger.TickWindow(sink, true, false, 4, 2);
        Assert.Equal((2, 7), (sink.First, sink.Max));
        Assert.True(ledger.FirstHeld && ledger.MaxHeld);
        sink.First = 4;
        ledger.ReleaseWindowWhenHidingEnds(sink, false, true);
        Assert.Equal((0, 7), (sink.First, sink.Max));
        Assert.False(ledger.FirstHeld);
        Assert.True(ledger.MaxHeld);
        sink.Max = 6;
        ledger.ReleaseWindowWhenHidingEnds(sink, false, true);
        Assert.Equal(99999, sink.Max);
        Assert.False(ledger.WindowHeld);

        // When the sink loses its window target, the hold is dropped with no writes. A first
        // character of 0 takes no hold either.
        ledger.TickWindow(sink, true, true, 4, 2);
        sink.HasWindowTarget = false;
        int writes = sink.Writes;
        ledger.TickWindow(sink, true, true, 4, 2);
        Assert.False(ledger.WindowHeld);
        Assert.Equal(writes, sink.Writes);
        sink.HasWindowTarget = true;
        ledger.TickWindow(sink, true, true, 0, 2);
        Assert.False(ledger.WindowHeld);
    }

    [Fact]
    public void BorrowLedger_ExtraInfo_HidesDuringEmp_AndReleaseGivesBackOnlyWhatItBorrowed()
    {
        // A tick with false as its second flag leaves the row visible. Release shows the row again
        // and restores the window to 0 and 99999.
        var sink = new FakeSink { ExtraInfoVisible = true, Max = 99999 };
        var ledger = new BorrowLedger();
        ledger.TickExtraInfo(sink, true, false);
        Assert.True(sink.ExtraInfoVisible);
        ledger.TickExtraInfo(sink, true, true);
        ledger.TickWindow(sink, true, true, 4, 2);
        Assert.False(sink.ExtraInfoVisible);
        ledger.Release(sink);
        Assert.True(sink.ExtraInfoVisible);
        Assert.Equal((0, 99999), (sink.First, sink.Max));
        Assert.False(ledger.Extra.HiddenByUs || ledger.WindowHeld);

        // After this release, the later tick does not reshow a row that someone else has hidden,
        // and the write count shows that neither call wrote anything.
        ledger.TickExtraInfo(sink, true, true);
        sink.ExtraInfoVisible = true;
        int writes = sink.Writes;
        ledger.Release(sink);
        sink.ExtraInfoVisible = false;
        ledger.TickExtraInfo(sink, false, true);
        Assert.False(sink.ExtraInfoVisible);
        Assert.Equal(writes, sink.Writes);
    }

    /// <summary>A nameplate whose guarded restores write back only while the applied value still stands.</summary>
    private sealed class FakeSink : IBorrowSink
    {
        internal int First;
        internal int Max;
        internal int Writes;
        public bool ExtraInfoVisible { get; set; }
        public bool HasWindowTarget { get; set; } = true;
        public int FirstVisibleCharacter => First;
        public int MaxVisibleCharacters => Max;
        public void SetExtraInfoVisible(bool visible) { ExtraInfoVisible = visible; Writes++; }
        public void SetFirstVisibleCharacter(int first) { First = first; Writes++; }
        public void SetMaxVisibleCharacters(int max) { Max = max; Writes++; }
        public bool TryRestoreFirstVisibleCharacter(int applied, int saved) => Restore(ref First, applied, saved);
        public bool TryRestoreMaxVisibleCharacters(int applied, int saved) => Restore(ref Max, applied, saved);

        /// <summary>
        /// Writes back only if the current value is still the one that was applied, and counts the
        /// write.
        /// </summary>
        private bool Restore(ref int value, int applied, int saved)
        {
            if (value != applied) return false;
            value = saved;
            Writes++;
            return true;
        }
    }

    /// <summary>
    /// Instance and IsEMPed make this the accepted shape. Boxed, Nothing and Throws feed TryInvoke
    /// its failing cases.
    /// </summary>
    public class Handler
    {
        public static Handler Instance { get; } = new Handler();
        public bool IsEMPed() => true;
        public object Boxed() => 1;
        public object Nothing() => null;
        public bool Throws() => throw new InvalidOperationException();
    }

    public class NoInstance { public bool IsEMPed() => true; }
    public class PrivateInstance { private static PrivateInstance Instance => null; public bool IsEMPed() => true; }
    public class IntResult { public static IntResult Instance => null; public int IsEMPed() => 1; }
    public class WithParameter { public static WithParameter Instance => null; public bool IsEMPed(int pulse) => true; }
    public class StaticIsEmped { public static StaticIsEmped Instance => null; public static bool IsEMPed() => true; }
    public class WrongInstanceType { public static string Instance => null; public bool IsEMPed() => true; }
    /// <summary>
    /// Instance is typed as object, and TryBind still accepts it.
    /// </summary>
    public class BaseInstance { public static object Instance => null; public bool IsEMPed() => true; }

    [Fact]
    public void EmpBridge_TryBind_AcceptsOnlyTheHandlerShape_AndTryInvokeOnlyABoolResult()
    {
        Assembly tests = typeof(Handler).Assembly;
        // Only a public static Instance of a compatible type plus a public, parameterless instance
        // IsEMPed returning bool binds. A null assembly or an unknown type name also fails.
        Assert.True(EmpBridge.TryBind(tests, typeof(Handler).FullName, out PropertyInfo instance, out MethodInfo isEmped));
        Assert.True(EmpBridge.TryInvoke(isEmped, instance.GetValue(null), out bool emped) && emped);
        Assert.True(EmpBridge.TryBind(tests, typeof(BaseInstance).FullName, out _, out _));
        Assert.False(EmpBridge.TryBind(null, typeof(Handler).FullName, out _, out _));
        Assert.False(EmpBridge.TryBind(tests, typeof(Handler).FullName + "Missing", out _, out _));
        foreach (Type shape in new[] { typeof(NoInstance), typeof(PrivateInstance), typeof(IntResult),
            typeof(WithParameter), typeof(StaticIsEmped), typeof(WrongInstanceType) })
        {
            Assert.False(EmpBridge.TryBind(tests, shape.FullName, out instance, out isEmped), shape.Name);
        }

        // A boxed int, a null result and a thrown exception each fail, with emped left false.
        foreach (string method in new[] { nameof(Handler.Boxed), nameof(Handler.Nothing), nameof(Handler.Throws) })
        {
            Assert.False(EmpBridge.TryInvoke(typeof(Handler).GetMethod(method), Handler.Instance, out emped), method);
            Assert.False(emped);
        }
    }
}

public class EmpGuardAttemptTests
{
    [Fact]
    public void TryInstallEmpGuard_SpacesAttemptsFiveSecondsApart_AndGivesUpAfterSix()
    {
        // Config goes to a fresh temporary directory and the console is captured, so the logger's
        // lines can be counted. The finally block unloads the plugin and restores the console for
        // the tests that follow.
        BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory("helldiverstag-").FullName;
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        var plugin = new Plugin();
        var attempts = new List<int>();
        try
        {
            plugin.Load();
            // One attempt is already logged by now = 3. Later attempts land at 5, 10, 15, 20 and
            // 25, each five seconds after the last, so 9 adds none. The sixth attempt is the last,
            // so 30 and 60 add nothing.
            foreach (float now in new[] { 3f, 5f, 9f, 10f, 15f, 20f, 25f, 30f, 60f })
            {
                Plugin.TryInstallEmpGuard(now);
                attempts.Add(Deferred(log).Length);
            }
        }
        finally
        {
            plugin.Unload();
            Console.SetOut(console);
        }

        Assert.Equal(new[] { 1, 2, 2, 3, 4, 5, 6, 6, 6 }, attempts);
        string[] lines = Deferred(log);
        // The first five deferrals log at Info level and the sixth at Warning. TrimEnd drops any
        // carriage return left by splitting on '\n'.
        Assert.All(lines.Take(5), l => Assert.StartsWith("[Info", l));
        Assert.StartsWith("[Warning", lines[5]);
        Assert.EndsWith("(giving up after 6 attempts)", lines[5].TrimEnd());
    }

    private static string[] Deferred(StringWriter log) =>
        log.ToString().Split('\n').Where(l => l.Contains("scope guard deferred")).ToArray();
}
