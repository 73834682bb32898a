/*
 * Runs the whole plugin through ExampleRun under the Default, Changed and Disabled settings and
 * checks the printed settings line and the per-player marker text. Each marker assertion goes
 * through Marker, called with the output, a step number and a player name. The EMP tests read
 * steps 2 and 3, the plate tests steps 1, 3 and 4, and the unload test step 5.
 */
using Xunit;
using static SelroTra.HelldiversTag.Tests.ExampleRun;

namespace SelroTra.HelldiversTag.Tests;

public class JobTests
{
    /// <summary>
    /// Kay's expected plate: one fill box, then four boxes in the accent colour, drawn at order -1.
    /// The fill colour #4724008C is the same value RuleTests gets from TagPalette.Fill for accent
    /// #FF8000FF at fill 0.55. The 0.06 and 0.13 offsets match the ones PlateLayout produces there.
    /// </summary>
    private const string KayPlate = "plate [on (-0.06,-0.06)-(1.49,1.06) #4724008C | on (-0.36,-0.13)-(-0.06,1.13) #FF8000FF | " +
        "on (-0.06,1.06)-(1.56,1.13) #FF8000FF | on (1.49,-0.13)-(1.56,1.06) #FF8000FF | on (-0.06,-0.13)-(1.49,-0.06) #FF8000FF] order -1";

    [Fact]
    public void Load_BindsTheConfigFile_PatchesAndMountsTheDriver()
    {
        // With Default the plate is on at 0.55 and the colour comes from the lobby. With Changed
        // the plate is off at 0.3, EMP hiding is off, and the colour is fixed at #00FF00, which
        // shows up in kay's tag with an FF alpha added.
        Assert.Contains("enabled=True; plate=True@0.55; hideExtraInfoInEmp=True; colorOverride=<lobby>; driver=mounted.", Output(Default));
        string changed = Output(Changed);
        Assert.Contains("enabled=True; plate=False@0.3; hideExtraInfoInEmp=False; colorOverride=#00FF00; driver=mounted.", changed);
        Assert.Contains("text \"<color=#00FF00FF>K2</color>\\nHP 100%\"", Marker(changed, 1, "kay"));
    }

    [Fact]
    public void CallSign_RewritesTeammates_LeavesTheLocalPlayerAndTheUnslotted()
    {
        string output = Output(Default);
        // Slotted teammates get a letter plus digit wrapped in their colour. Vex keeps the BOT
        // prefix outside the colour tag. Dana and Newbie keep their native names, and exactly one
        // line reports a missing lobby slot.
        Assert.Contains("text \"<color=#FF8000FF>K2</color>\\nHP 100%\"", Marker(output, 1, "kay"));
        Assert.Contains("text \"BOT <color=#66FF66FF>V3</color>\\nHP 100%\"", Marker(output, 1, "Vex"));
        Assert.Contains("text \"Dana\\nHP 100%\"", Marker(output, 1, "Dana"));
        Assert.Contains("text \"Newbie\\nHP 100%\"", Marker(output, 3, "Newbie"));
        Assert.Single(output.Split('\n'), l => l.Contains("no-lobby-slot"));
    }

    [Fact]
    public void Plate_StandsBehindTheCallSign_UntilThePlacerIsDestroyed()
    {
        string output = Output(Default);
        // The plate is the last part of kay's step 1 line. After Moss's placer is destroyed at
        // step 4, the tag stays and the plate is gone. With plate=False, kay has no plate.
        Assert.EndsWith(KayPlate, Marker(output, 1, "kay"));
        Assert.Contains("plate none", Marker(output, 1, "Dana"));
        Assert.Contains("plate [on", Marker(output, 3, "Moss"));
        Assert.EndsWith("placer destroyed; marker shown; text \"<color=#FF4DCCFF>M4</color>\\nHP 100%\"; shows \"M4/HP 100%\"; plate none",
            Marker(output, 4, "Moss"));
        Assert.EndsWith("plate none", Marker(Output(Changed), 1, "kay"));
    }

    [Fact]
    public void EmpPulse_HidesExtraInfoAndPrefix_ThenGivesThemBack()
    {
        string output = Output(Default);
        Assert.Contains("[EMP] emp bridge bound", output);
        // Under the pulse at step 2, the HP line is dropped and the BOT prefix shows as
        // underscores. At step 3 both are back. With hideExtraInfoInEmp off, Vex keeps everything
        // even at step 2.
        Assert.Contains("shows \"K2\"", Marker(output, 2, "kay"));
        Assert.Contains("shows \"___ V3\"", Marker(output, 2, "Vex"));
        Assert.Contains("shows \"K2/HP 100%\"", Marker(output, 3, "kay"));
        Assert.Contains("shows \"BOT V3/HP 100%\"", Marker(output, 3, "Vex"));
        Assert.Contains("shows \"BOT V3/HP 100%\"", Marker(Output(Changed), 2, "Vex"));
    }

    [Fact]
    public void EmpPulse_WithoutTheEmpMod_DefersAndDrawsAsUsual()
    {
        string output = Output(Default, "--no-emp");
        // Without the EMP mod the probe logs one failure and the guard is deferred, but the plate
        // is still drawn exactly as in the default run.
        Assert.Contains("[EMP] emp probe deferred: Inas07.EOSExt.EMP not loaded or handler shape missing;failures=1", output);
        Assert.Contains("[EMP] scope guard deferred", output);
        Assert.DoesNotContain("emp bridge bound", output);
        Assert.EndsWith(KayPlate, Marker(output, 1, "kay"));
    }

    [Fact]
    public void EmpGuard_KeepsTeammatesShown_WhileOthersHide()
    {
        string output = Output(Default);
        // At step 2 the guard keeps the teammates kay and Vex shown while Dana and Newbie are
        // hidden.
        Assert.Contains("[EMP] scope guard installed on EMPPlayerHudHandler.ForPlayerNavMarker(bool)", output);
        Assert.Contains("marker shown", Marker(output, 2, "kay"));
        Assert.Contains("marker shown", Marker(output, 2, "Vex"));
        Assert.Contains("marker hidden", Marker(output, 2, "Dana"));
        Assert.Contains("marker hidden", Marker(output, 2, "Newbie"));
    }

    [Fact]
    public void OffAndUnload_LeaveNativeNames_NoPlates_AndBorrowedValuesBack()
    {
        string disabled = Output(Disabled);
        // When disabled, kay keeps the native name, gets no plate, and is hidden under the pulse
        // at step 2 like everyone else. At step 5 of the default run, kay and Vex show their
        // native text again.
        Assert.EndsWith("text \"kay\\nHP 100%\"; shows \"kay/HP 100%\"; plate none", Marker(disabled, 1, "kay"));
        Assert.Contains("marker hidden", Marker(disabled, 2, "kay"));
        string output = Output(Default);
        Assert.EndsWith("text \"kay\\nHP 100%\"; shows \"kay/HP 100%\"; plate none", Marker(output, 5, "kay"));
        Assert.EndsWith("text \"BOT Vex\\nHP 100%\"; shows \"BOT Vex/HP 100%\"; plate none", Marker(output, 5, "Vex"));
    }
}
