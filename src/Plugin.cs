/*
 * Replaces a teammate's nameplate name with a coloured call sign and draws a lobby-coloured box
 * behind it. A Harmony prefix on UpdateName builds the call sign from the nickname and lobby slot,
 * rewrites the name, and registers a Marker for that placer. TickMarkers runs each frame and takes
 * the current pulse state. It drops markers whose placer is gone, switches extra info and the
 * prefix window through each marker's BorrowLedger, and finds the call-sign glyphs in the laid-out
 * text. It then draws the plate one sorting order behind them. All state is static: the marker
 * list (eight at most, oldest first), the slot cache, and the log-once sets, which Unload restores
 * and clears.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.HelldiversTag
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Set in Load; the static logging helpers go through Instance?.Log, so calls made before
        /// Load write nothing.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Used by Unload to unpatch; cleared there together with _harmonyInstance.
        /// </summary>
        private static Harmony _harmony;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowPlate;
        internal static ConfigEntry<float> PlateOpacity;
        internal static ConfigEntry<bool> HideExtraInfoInEmp;
        internal static ConfigEntry<string> ColorOverride;
        internal static ConfigEntry<bool> LogTags;

        /// <summary>
        /// A ninth registration evicts the marker at index 0, which is the oldest because Register
        /// appends.
        /// </summary>
        private const int MaxMarkers = 8;
        /// <summary>
        /// Serves as both the geometry re-measure interval and the lobby rescan interval.
        /// </summary>
        private const float GeometryRefreshSeconds = 1f;

        private static float _nextLobbyRefresh;

        private static readonly List<Marker> Markers = new List<Marker>();

        /// <summary>
        /// Reasons already warned about by Warn or ReportOnce; shared cap of MaxReported keys.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Maps an owner Lookup to a 1-based lobby position; written by TickLobby and
        /// TryLobbyPosition, read only by TryLobbyPosition, which ignores values outside 1–9.
        /// </summary>
        private static readonly Dictionary<ulong, int> SlotCache = new Dictionary<ulong, int>();

        // Fixed-size copy of the rendered characters, grown only when a longer text appears.
        private static char[] _glyphBuffer = new char[256];

        // Keys already written by Diag, each logged once per session.
        private static readonly HashSet<string> Diagnosed = new HashSet<string>();
        /// <summary>
        /// Last pulse state written to the tag log by the prefix, so only changes produce a line.
        /// </summary>
        private static bool _loggedEmpState;

        /// <summary>
        /// Last pulse state pushed to every marker; TearDownMarkers resets it to false so a later
        /// pulse is pushed again.
        /// </summary>
        private static bool _empApplied;

        /// <summary>
        /// Set before the mount is tried, so a failed mount is not retried in the same session.
        /// </summary>
        private static bool _driverMounted;

        /// <summary>
        /// The guard installer reads this field and does nothing once Unload has set it to null.
        /// </summary>
        private static Harmony _harmonyInstance;

        // Guard attempts at most every few seconds and at most a handful of times per session.
        private static float _nextGuardAttempt;
        private static int _guardAttempts;

        /// <summary>
        /// Saturates at int.MaxValue instead of wrapping.
        /// </summary>
        private static int _empSkips;

        /// <summary>
        /// Null when mounting failed; Load reports that in its summary line.
        /// </summary>
        internal static TagDriver Driver;

        /// <summary>
        /// Config entries are bound before patching because the prefix reads them on its first
        /// call; the driver is mounted and the first guard attempt made at load time.
        /// </summary>
        public override void Load()
        {
            Instance = this;

            Enabled = Config.Bind("General", "Enabled", true,
                "总开关：把队友头顶的昵称换成绝地潜兵风格呼号（字母取昵称首个英文字母、数字取大厅槽位），并在呼号后画方框。关闭后完全是原版表现。");
            ShowPlate = Config.Bind("General", "ShowPlate", true,
                "呼号后的方框。默认 true。方框是真实几何（左侧加粗竖边 + 上/右/下细边 + 半透明底），颜色取大厅里该玩家的颜色，画在呼号文字之后。关闭后只剩呼号本身。");
            PlateOpacity = Config.Bind("General", "PlateOpacity", TagPalette.DefaultFillAlpha,
                "方框半透明底的不透明度，范围 0–1，默认 0.55。四条边不受影响，始终为不透明的大厅玩家色。");
            HideExtraInfoInEmp = Config.Bind("EMP", "HideExtraInfoInEmp", true,
                "EOSExt_EMP 脉冲期间隐藏昵称之外的所有头顶信息（血量、武器，以及原生的机器人前缀）。默认 true。");
            ColorOverride = Config.Bind("General", "ColorOverride", "",
                "调试用固定颜色，格式 #RRGGBB，留空（默认）表示使用大厅里该玩家的颜色。");
            LogTags = Config.Bind("General", "LogTags", false,
                "记录解析到的呼号、大厅槽位与几何，用于排查改过的昵称。默认 false。");

            EmpBridge.Diagnostics = message => Log.LogInfo("[EMP] " + message);

            _harmony = new Harmony(PluginInfo.Guid);
            _harmonyInstance = _harmony;
            // Applies every Harmony patch class in this assembly, which includes UpdateNamePatch.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            MountDriver();

            // Counts as attempt one and pushes the next allowed attempt five seconds ahead.
            TryInstallEmpGuard(Time.unscaledTime);

            // Disabling only logs; the patch and driver stay installed, and the prefix returns
            // early on every call.
            if (!Enabled.Value)
            {
                Log.LogWarning("[TAG] General/Enabled = false in the config: this plugin will draw nothing " +
                               "(no call sign, no box). Set it to true to test the box.");
            }

            Log.LogInfo($"HelldiversTag 1.0.3 loaded; rewrites " +
                $"{nameof(PlaceNavMarkerOnGO)}.{nameof(PlaceNavMarkerOnGO.UpdateName)} and draws the box as " +
                $"geometry under the native nameplate TMP; enabled={Enabled.Value}; " +
                $"plate={ShowPlate.Value}@{PlateOpacity.Value:0.##}; " +
                $"hideExtraInfoInEmp={HideExtraInfoInEmp.Value};" +
                $" colorOverride={(string.IsNullOrWhiteSpace(ColorOverride.Value) ? "<lobby>" : ColorOverride.Value)};" +
                $" driver={(Driver != null ? "mounted" : "NOT mounted - no box, no EMP probe")}.");
        }

        /// <summary>
        /// Unpatching first stops new registrations; borrowed values must be restored before
        /// TearDownMarkers, because it clears the list RestoreAllBorrowed walks.
        /// </summary>
        public override bool Unload()
        {
            try { _harmony?.UnpatchSelf(); }
            catch (Exception ex) { Log?.LogWarning("[PATCH] unpatch failed: " + ex.GetType().Name); }

            RestoreAllBorrowed();
            TearDownMarkers();
            _harmony = null;
            EmpGuard.Reset();
            _harmonyInstance = null;
            SlotCache.Clear();
            Reported.Clear();
            return base.Unload();
        }

        // Mounts the per-frame tick driver, once per session.
        private void MountDriver()
        {
            if (_driverMounted) return;
            _driverMounted = true;

            try
            {
                // The injected type has to be registered with the IL2CPP runtime before
                // AddComponent can create it.
                ClassInjector.RegisterTypeInIl2Cpp<TagDriver>();
                Driver = AddComponent<TagDriver>();
            }
            catch (Exception ex)
            {
                Driver = null;
                Log.LogWarning("[DRIVER] could not mount the tick driver: " + ex.GetType().Name + ": " +
                    ex.Message + "; the nickname is still replaced, but no box and no EMP probe this session.");
            }
        }

        // The optional EOSExt_EMP guard installs once; attempts are spaced five seconds apart and
        // stop after a fixed number, the last failure being logged as a warning.
        internal static void TryInstallEmpGuard(float now)
        {
            // Checks run in order: already installed, too early, then the attempt cap. Example:
            // attempts at t=0 and t=5 use two of the six. A call at t=3 returns without counting
            // an attempt.
            if (EmpGuard.Installed) return;
            if (now < _nextGuardAttempt) return;
            _nextGuardAttempt = now + 5f;
            // The next-attempt time is advanced even once the cap is reached, so later calls stay
            // cheap.
            if (_guardAttempts >= MaxGuardAttempts) return;
            _guardAttempts++;
            // This counts as an attempt even though nothing is tried after Unload.
            if (_harmonyInstance == null) return;

            EmpGuard.TryInstall(_harmonyInstance, message =>
            {
                // Only the final failed attempt logs as a warning; earlier messages log as info.
                if (_guardAttempts >= MaxGuardAttempts && !EmpGuard.Installed)
                {
                    Instance?.Log.LogWarning("[EMP] " + message + " (giving up after " + _guardAttempts + " attempts)");
                    return;
                }
                Instance?.Log.LogInfo("[EMP] " + message);
            });
        }
        /// <summary>
        /// With five-second spacing, the sixth and last attempt is made no earlier than 25 seconds
        /// after the first.
        /// </summary>
        private const int MaxGuardAttempts = 6;

        // Re-runs of the native builder retarget the existing marker instead of stacking a second one.
        private static void Register(PlaceNavMarkerOnGO placer, Player.PlayerAgent player,
            string callSign, Rgba edges, Rgba fill)
        {
            for (int i = 0; i < Markers.Count; i++)
            {
                Marker existing = Markers[i];
                if (existing.Placer == placer)
                {
                    existing.Player = player;
                    existing.CallSign = callSign;
                    existing.Edges = edges;
                    existing.Fill = fill;
                    existing.HasParts = false;
                    existing.MeasuredKey = null;
                    return;
                }
            }

            if (Markers.Count >= MaxMarkers)
            {
                // The first marker is the oldest one.
                Marker oldest = Markers[0];
                // The evicted nameplate gets its borrowed values back before its plate is
                // detached, because it is never ticked again.
                ReleaseBorrowed(oldest);
                oldest.Plate.Detach();
                Markers.RemoveAt(0);
            }

            Marker marker = new Marker { Placer = placer, Player = player, CallSign = callSign, Edges = edges, Fill = fill };
            // The sink holds the marker itself, so the ledger always reaches the marker's current
            // Text and Placer.
            marker.BorrowSink = new MarkerBorrowSink(marker);
            Markers.Add(marker);
        }

        /// <summary>
        /// Any exception ends the rest of this frame's tick and is warned once under the key
        /// plate-tick.
        /// </summary>
        internal static void TickMarkers(float now, bool emp)
        {
            try
            {
                // Unconditional heartbeat, logged once: the tick ran, how many markers are tracked
                // and the frame.
                Diag("tick", $"driver alive; markers={Markers.Count}; emp={emp}; frame={Time.frameCount}");

                // The pulse state is pushed to all markers only on a change; UpdateMarker still
                // re-applies it per marker each frame.
                if (emp != _empApplied)
                {
                    _empApplied = emp;
                    ApplyEmpToAll(emp);
                }

                // Iterates backwards so RemoveAt(i) does not skip the next marker.
                for (int i = Markers.Count - 1; i >= 0; i--)
                {
                    Marker marker = Markers[i];
                    bool placerAlive;
                    // Reading WasCollected can itself throw; that counts as a dead placer.
                    try { placerAlive = marker.Placer != null && !marker.Placer.WasCollected; }
                    catch { placerAlive = false; }

                    if (!placerAlive)
                    {
                        // The object is gone; abandon, never dereference a collected wrapper.
                        marker.Plate.Detach();
                        Markers.RemoveAt(i);
                        continue;
                    }

                    UpdateMarker(marker, now, emp);
                }
            }
            catch (Exception ex)
            {
                ReportPlateFailure("tick", ex);
            }
        }

        private static void ApplyEmpToAll(bool emp)
        {
            // An unbound config entry counts as false.
            bool hideExtraInEmp = HideExtraInfoInEmp != null && HideExtraInfoInEmp.Value;
            for (int i = 0; i < Markers.Count; i++) ApplyExtraInfo(Markers[i], emp, hideExtraInEmp);
        }

        private static void ApplyExtraInfo(Marker marker, bool emp, bool hideExtraInEmp)
        {
            try
            {
                marker.Borrow.TickExtraInfo(marker.BorrowSink, emp, hideExtraInEmp);
            }
            catch (Exception ex)
            {
                // Uses the same key as the sink's setter, so only the first failure from either
                // place is logged.
                Warn("extra-info-switch", ex);
            }
        }

        // True only while `placer` is a marker this mod registered as a teammate, bound to the same
        // player and carrying a two-glyph call sign.
        internal static bool IsRegisteredTeammate(PlaceNavMarkerOnGO placer)
        {
            if (placer == null || Enabled == null || !Enabled.Value) return false;
            for (int i = 0; i < Markers.Count; i++)
            {
                Marker marker = Markers[i];
                if (marker.CallSign == null || marker.CallSign.Length != CallSign.Length ||
                    !SameObject(marker.Placer, placer))
                    continue;

                Player.PlayerAgent bound = marker.Player;
                if (bound == null) return false;
                try
                {
                    if (bound.WasCollected) return false;
                    Player.PlayerAgent live = placer.m_player;
                    return SameObject(bound, live);
                }
                catch { return false; }
            }
            return false;
        }

        // Compares two IL2CPP wrappers by their native pointer; a null or collected wrapper never
        // matches.
        private static bool SameObject(Il2CppObjectBase a, Il2CppObjectBase b)
        {
            // Two null references are equal but do not count as a match.
            if (ReferenceEquals(a, b)) return a != null;
            if (a == null || b == null) return false;
            // Two distinct wrappers over one native object match by pointer.
            try { return !a.WasCollected && !b.WasCollected && a.Pointer == b.Pointer; }
            catch { return false; }
        }

        // Counted, and each skip is reported through the optional tag log.
        internal static void NoteEmpSkip()
        {
            if (_empSkips < int.MaxValue) _empSkips++;
            LogTag("emp: teammate nameplate kept visible (skip #" + _empSkips + ")");
        }

        /// <summary>
        /// Extra info and the pulse-window release run before the text is resolved, so they still
        /// take effect when the text or glyph run cannot be found. The prefix window is also
        /// applied before the visibility and ShowPlate checks.
        /// </summary>
        private static void UpdateMarker(Marker marker, float now, bool emp)
        {
            bool hideExtraInEmp = HideExtraInfoInEmp != null && HideExtraInfoInEmp.Value;
            ApplyExtraInfo(marker, emp, hideExtraInEmp);
            ReleasePulseWindow(marker, emp, hideExtraInEmp);

            TextMeshPro text = ResolveText(marker);
            if (text == null) { marker.Plate.Hide(); return; }

            string rendered;
            // The text is read only for its length in the geometry key.
            try { rendered = text.text; }
            catch (Exception ex) { Warn("read-text", ex); return; }

            GlyphRun run;
            if (!TryResolveGlyphRun(text, marker.CallSign, out run)) { marker.Plate.Hide(); return; }

            ApplyPrefixWindow(marker, emp, hideExtraInEmp, in run);

            int sortingLayerId;
            int sortingOrder;
            float alpha;
            try
            {
                if (!text.enabled || !text.gameObject.activeInHierarchy)
                {
                    Diag("text-disabled:" + marker.CallSign,
                        "enabled=" + text.enabled + "; activeInHierarchy=" + text.gameObject.activeInHierarchy);
                    marker.Plate.Hide();
                    return;
                }

                Renderer renderer = text.m_renderer;
                if (renderer == null || !renderer.enabled)
                {
                    Diag("renderer:" + marker.CallSign,
                        "m_renderer=" + (renderer == null ? "null" : "present") + "; enabled=" + (renderer != null && renderer.enabled));
                    marker.Plate.Hide();
                    return;
                }

                sortingLayerId = renderer.sortingLayerID;
                // One order below the text draws the box behind it; for example, text at order 5
                // puts the plate at 4. int.MinValue maps to 0 because subtracting one would
                // overflow.
                sortingOrder = renderer.sortingOrder == int.MinValue ? 0 : renderer.sortingOrder - 1;
                alpha = VertexAlpha(text, in run);
            }
            catch (Exception ex)
            {
                Warn("read-renderer", ex);
                marker.Plate.Hide();
                return;
            }

            // Turning ShowPlate off hides only the box; the prefix window and extra-info switching
            // above still ran.
            if (ShowPlate == null || !ShowPlate.Value) { marker.Plate.Hide(); return; }

            // The measurement is keyed to the rendered text and the matched glyph run, and refreshed
            // once a second besides.
            bool newlyMeasured = false;
            // The layout is measured again when nothing is cached, when a second has passed, or
            // when the text length, character count, run start or line changed.
            if (!marker.HasParts || now >= marker.NextGeometryAt ||
                marker.MeasuredKey != GeometryKey(rendered, in run))
            {
                // Mark first so a malformed layout is not re-measured on every frame.
                marker.NextGeometryAt = now + GeometryRefreshSeconds;
                string key = GeometryKey(rendered, in run);
                PlateParts parts;
                if (!PlateLayout.TryCompose(in run, out parts))
                {
                    ReportOnce("geometry-rejected");
                    // The padding, clearance, edge and rule figures in this message are printed for
                    // reading the log; PlateLayout.TryCompose alone decides rejection.
                    Diag("layout:" + marker.CallSign, "rejected; glyphH=" + run.Bounds.Height.ToString("0.####") +
                        ";glyphW=" + run.Bounds.Width.ToString("0.####") +
                        ";line=" + run.LineNumber + ";roomAbove=" +
                        Room(run.RoomAbove) + ";roomBelow=" + Room(run.RoomBelow) +
                        ";needPadY=" + (run.Bounds.Height * PlateLayout.PadVerticalRatio).ToString("0.####") +
                        ";needClearance=" + PlateLayout.EdgeClearanceRatio.ToString("0.###") + "h" +
                        ";edge=" + PlateLayout.EdgeRatio.ToString("0.###") + "h" +
                        ";rule=" + PlateLayout.LeftRuleRatio.ToString("0.###") + "h");
                    marker.HasParts = false;
                    marker.MeasuredKey = null;
                    marker.Plate.Hide();
                    return;
                }

                marker.CachedParts = parts;
                marker.HasParts = true;
                marker.MeasuredKey = key;
                newlyMeasured = true;
            }

            // When the quads cannot be created, the plate is left as it is and this frame stops
            // here.
            if (!marker.Plate.Attach(text.transform))
            {
                Diag("attach:" + marker.CallSign, "the five quads could not be created under the nameplate transform");
                return;
            }

            if (!marker.Plate.Apply(in marker.CachedParts, in marker.Edges, in marker.Fill, alpha, sortingLayerId, sortingOrder))
            {
                Diag("submit:" + marker.CallSign, "alpha=" + alpha.ToString("0.###") + ";glyphH=" + run.Bounds.Height.ToString("0.####") +
                    ";box=" + marker.CachedParts.Outer.Width.ToString("0.####") + "x" +
                    marker.CachedParts.Outer.Height.ToString("0.####"));
                return;
            }

            // The tag and diag lines appear only on frames that re-measured, about once a second
            // per marker.
            if (newlyMeasured)
            {
                LogTag("box=" + marker.CachedParts.Outer.Width.ToString("0.###") + "x" +
                    marker.CachedParts.Outer.Height.ToString("0.###") + ";alpha=" +
                    alpha.ToString("0.##") + ";order=" + sortingOrder);
                Diag("drawn:" + marker.CallSign, "box=" + marker.CachedParts.Outer.Width.ToString("0.####") + "x" +
                    marker.CachedParts.Outer.Height.ToString("0.####") + ";alpha=" +
                    alpha.ToString("0.##") + ";layer=" + sortingLayerId + ";order=" + sortingOrder +
                    ";parent=" + text.transform.name + ";glyphH=" + run.Bounds.Height.ToString("0.####") +
                    ";line=" + run.LineNumber);
            }
        }

        private static string GeometryKey(string rendered, in GlyphRun run)
        {
            return (rendered == null ? 0 : rendered.Length) + "|" + run.CharacterCount + "|" +
                run.Start + "|" + run.LineNumber;
        }

        // Most laid-out characters copied out of the mesh; a longer text gets no plate.
        private const int MaxGlyphStream = 4096;

        /// <summary>
        /// Copies the laid-out characters once, asks TagText for the call sign's start, and then
        /// measures the call-sign glyphs. It also measures the free space to the neighbouring
        /// lines. Any exception counts as no run.
        /// </summary>
        private static bool TryResolveGlyphRun(TextMeshPro text, string callSign, out GlyphRun run)
        {
            run = default(GlyphRun);
            if (string.IsNullOrEmpty(callSign)) return false;

            TMP_TextInfo info;
            int count;
            try
            {
                info = text.textInfo;
                if (info == null)
                {
                    Diag("mesh:" + callSign, "textInfo=null; the layout is not built yet");
                    return false;
                }
                count = info.characterCount;
            }
            catch (Exception ex) { Warn("text-info", ex); return false; }

            if (count <= 0 || count > MaxGlyphStream)
            {
                Diag("mesh:" + callSign, "characterCount=" + count + "; the layout is not built yet");
                return false;
            }

            try
            {
                // The shared buffer grows to the exact count and never shrinks; DescribeStream
                // reads the same contents right afterwards.
                if (_glyphBuffer.Length < count) _glyphBuffer = new char[count];
                // One copy out of the mesh, so the pure logic never touches the native array again.
                for (int i = 0; i < count; i++) _glyphBuffer[i] = info.characterInfo[i].character;

                int start;
                if (!TagText.TryLocateCallSign(new ReadOnlySpan<char>(_glyphBuffer, 0, count), callSign, out start))
                {
                    Diag("text:" + callSign, "chars=" + count + "; " + DescribeStream(count) +
                        "; the rendered first line does not end with the call sign");
                    return false;
                }

                // World-space bounds of the already-laid-out call-sign glyphs.
                float minX = float.MaxValue, maxX = float.MinValue, baseline = float.MaxValue;
                float capHeight = float.MinValue;
                int line = 0;
                int end = start + callSign.Length;
                for (int i = start; i < end; i++)
                {
                    TMP_CharacterInfo glyph = info.characterInfo[i];
                    // One hidden call-sign glyph rejects the whole run, because its corners cannot
                    // be trusted for this frame.
                    if (!glyph.isVisible)
                    {
                        Diag("invisible:" + callSign, "call-sign glyph " + (i - start) +
                            " is not rendered in this frame");
                        return false;
                    }
                    if (glyph.topLeft.x < minX) minX = glyph.topLeft.x;
                    if (glyph.bottomLeft.x < minX) minX = glyph.bottomLeft.x;
                    if (glyph.topRight.x > maxX) maxX = glyph.topRight.x;
                    if (glyph.bottomRight.x > maxX) maxX = glyph.bottomRight.x;
                    if (glyph.bottomLeft.y < baseline) baseline = glyph.bottomLeft.y;
                    if (glyph.bottomRight.y < baseline) baseline = glyph.bottomRight.y;
                    if (glyph.topLeft.y > capHeight) capHeight = glyph.topLeft.y;
                    if (glyph.topRight.y > capHeight) capHeight = glyph.topRight.y;
                    // The run's line is taken from its last glyph.
                    line = glyph.lineNumber;
                }

                // Free room between the call sign and the visible glyphs on the lines directly above
                // and below it; unlimited when that line holds no visible glyph.
                float lowestAbove = float.MaxValue, highestBelow = float.MinValue;
                bool hasAbove = false, hasBelow = false;
                // Only visible glyphs on the line directly above or below count. Room above is the
                // lowest baseline there minus capHeight, clamped at zero. Example: capHeight 1.0
                // and a baseline above at 1.3 give 0.3, while an overlap gives 0.
                for (int i = 0; i < count; i++)
                {
                    if (i >= start && i < end) continue;
                    TMP_CharacterInfo other = info.characterInfo[i];
                    if (!other.isVisible) continue;
                    if (other.lineNumber == line - 1)
                    {
                        float otherBaseline = Math.Min(other.bottomLeft.y, other.bottomRight.y);
                        if (!hasAbove || otherBaseline < lowestAbove)
                            lowestAbove = otherBaseline;
                        hasAbove = true;
                    }
                    else if (other.lineNumber == line + 1)
                    {
                        float otherTop = Math.Max(other.topLeft.y, other.topRight.y);
                        if (!hasBelow || otherTop > highestBelow)
                            highestBelow = otherTop;
                        hasBelow = true;
                    }
                }

                // The last argument is the full character count, which GeometryKey reads back as
                // CharacterCount.
                run = new GlyphRun(start,
                    new Box(minX, baseline, maxX, capHeight), line,
                    hasAbove ? Math.Max(0f, lowestAbove - capHeight) : float.PositiveInfinity,
                    hasBelow ? Math.Max(0f, baseline - highestBelow) : float.PositiveInfinity,
                    count);
                return true;
            }
            catch (Exception ex) { Warn("resolve-glyphs", ex); return false; }
        }

        // A one-line view of the stream with no letters or digits: the length of the first line,
        // then the class of each of the last four characters on it.
        private static string DescribeStream(int count)
        {
            // Counts characters up to the first line break. Example: a stream starting "Ab C1\n"
            // gives line0=5 and tail4 "l_LD".
            int line = 0;
            while (line < count && _glyphBuffer[line] != '\n' && _glyphBuffer[line] != '\r') line++;
            var tail = new System.Text.StringBuilder(6);
            for (int i = Math.Max(0, line - 4); i < line; i++) tail.Append(GlyphClass(_glyphBuffer[i]));
            return "line0=" + line + ";tail4=" + tail;
        }

        /// <summary>
        /// Only ASCII letters, digits and space get a class; every other character becomes '?'.
        /// </summary>
        private static char GlyphClass(char c)
        {
            if (c >= 'A' && c <= 'Z') return 'L';
            if (c >= 'a' && c <= 'z') return 'l';
            if (c >= '0' && c <= '9') return 'D';
            if (c == ' ') return '_';
            return '?';
        }

        /// <summary>
        /// Infinite room means there is no visible glyph on that neighbouring line.
        /// </summary>
        private static string Room(float room)
        {
            return float.IsPositiveInfinity(room) ? "free" : room.ToString("0.####");
        }

        // The window composition itself lives in the borrow ledger; what stays here is logging the
        // moment the prefix in front of the call sign starts being hidden.
        private static void ApplyPrefixWindow(Marker marker, bool emp, bool hideExtraInEmp, in GlyphRun run)
        {
            bool wasHeld = marker.Borrow.WindowHeld;
            try { marker.Borrow.TickWindow(marker.BorrowSink, emp, hideExtraInEmp, run.Start, CallSign.Length); }
            catch (Exception ex) { Warn("prefix-window", ex); return; }
            if (!wasHeld && marker.Borrow.WindowHeld)
                LogTag("emp: hiding " + run.Start + " prefix character(s) in front of the call sign");
        }

        /// <summary>
        /// Runs each tick before the window is applied, so the ledger can give the window back once
        /// hiding is no longer wanted.
        /// </summary>
        private static void ReleasePulseWindow(Marker marker, bool emp, bool hideExtraInEmp)
        {
            try { marker.Borrow.ReleaseWindowWhenHidingEnds(marker.BorrowSink, emp, hideExtraInEmp); }
            catch (Exception ex) { Warn("prefix-window-release", ex); }
        }

        // Restores every held value to its original before this mod stops touching the nameplate
        // (eviction, plugin unload).
        private static void ReleaseBorrowed(Marker marker)
        {
            try { marker.Borrow.Release(marker.BorrowSink); }
            catch (Exception ex) { Warn("borrow-release", ex); }
        }

        /// <summary>
        /// Each failing marker is warned under the same key, so at most one such warning appears.
        /// </summary>
        internal static void RestoreAllBorrowed()
        {
            for (int i = 0; i < Markers.Count; i++) ReleaseBorrowed(Markers[i]);
        }

        // The first call-sign glyph's vertex alpha, so visibility follows the rendered text; falls
        // back to the text colour, then to fully opaque.
        private static float VertexAlpha(TextMeshPro text, in GlyphRun run)
        {
            try
            {
                TMP_TextInfo info = text.textInfo;
                if (info != null)
                {
                    // Vertex alpha is a byte: 255 gives 1.0 and 128 gives about 0.502.
                    TMP_CharacterInfo glyph = info.characterInfo[run.Start];
                    return glyph.color.a / 255f;
                }
            }
            catch (Exception ex) { Warn("vertex-alpha", ex); }

            // Used when textInfo is null or reading the vertex colour threw.
            try { return text.color.a; }
            catch { return 1f; }
        }

        // Fires once per distinct key for the whole session, straight into the log, up to a fixed
        // number of keys.
        internal static void Diag(string key, string detail)
        {
            try
            {
                // The cap is checked before adding, so after 48 distinct keys every new key is
                // dropped; logging errors are swallowed.
                if (Diagnosed.Count >= MaxDiagnostics) return;
                if (!Diagnosed.Add(key)) return;
                Instance?.Log.LogInfo("[DIAG] " + key + ": " + detail);
            }
            catch { }
        }

        private const int MaxDiagnostics = 48;

        /// <summary>
        /// Walks placer, m_marker, m_playerNameSubObj and then m_text. When the text object
        /// changes, the plate and the cached measurement and window are dropped, so the new object
        /// is measured and attached from scratch.
        /// </summary>
        private static TextMeshPro ResolveText(Marker marker)
        {
            TextMeshPro text;
            try
            {
                PlaceNavMarkerOnGO placer = marker.Placer;
                if (placer == null || placer.WasCollected) { Diag("chain:" + marker.CallSign, "placer collected"); return null; }
                NavMarker nav = placer.m_marker;
                if (nav == null) { Diag("chain:" + marker.CallSign, "m_marker=null"); return null; }
                NavMarkerComponent subObj = nav.m_playerNameSubObj;
                if (subObj == null) { Diag("chain:" + marker.CallSign, "m_marker.m_playerNameSubObj=null"); return null; }
                text = subObj.m_text;
            }
            catch (Exception ex) { Warn("resolve-text", ex); return null; }

            // A missing or collected text also detaches the plate, so no box is left behind on the
            // old text.
            if (text == null || text.WasCollected)
            {
                Diag("chain:" + marker.CallSign, "m_playerNameSubObj.m_text=null");
                marker.Plate.Detach();
                marker.ForgetText();
                return null;
            }

            // A different wrapper for the text counts as a new text object.
            if (marker.Text != text)
            {
                marker.Plate.Detach();
                marker.ForgetText();
                marker.Text = text;
            }
            return text;
        }

        /// <summary>
        /// Detach errors are ignored so every marker is tried before the list is cleared.
        /// </summary>
        private static void TearDownMarkers()
        {
            for (int i = 0; i < Markers.Count; i++)
            {
                try { Markers[i].Plate.Detach(); } catch { }
            }
            Markers.Clear();
            _empApplied = false;
        }

        // Owner.NickName when non-empty, else player.PlayerName, else the native fallback.
        private static string Nickname(Player.PlayerAgent player, string fallback)
        {
            try
            {
                SNetwork.SNet_Player owner = player.Owner;
                if (owner != null)
                {
                    string nickname = owner.NickName;
                    if (!string.IsNullOrEmpty(nickname)) return nickname;
                }
            }
            catch (Exception ex) { Warn("nickname-owner", ex); }

            try
            {
                string playerName = player.PlayerName;
                if (!string.IsNullOrEmpty(playerName)) return playerName;
            }
            catch (Exception ex) { Warn("nickname-agent", ex); }

            return fallback;
        }

        // The 1-9 lobby position: the cached slot for the owner's lookup, else the agent's own slot
        // index, capped at nine.
        private static bool TryLobbyPosition(Player.PlayerAgent player, out int position)
        {
            position = 0;
            ulong lookup = 0;
            try
            {
                SNetwork.SNet_Player owner = player.Owner;
                if (owner != null) lookup = owner.Lookup;
            }
            catch { }

            int cached;
            if (lookup != 0 && SlotCache.TryGetValue(lookup, out cached) && cached >= 1 && cached <= 9)
            {
                position = cached;
                return true;
            }

            int slotIndex = -1;
            try { slotIndex = player.PlayerSlotIndex; }
            catch (Exception ex) { Warn("player-slot", ex); }
            // A negative index returns false, and the prefix then leaves the native name
            // unchanged.
            if (slotIndex < 0) return false;

            position = slotIndex + 1;
            if (position > 9) position = 9;
            if (lookup != 0) SlotCache[lookup] = position;
            return true;
        }

        // Refreshes the Lookup -> slot cache from SNetwork.SNet.Slots.SlottedPlayers, at most once per
        // refresh interval.
        internal static void TickLobby()
        {
            float now = Time.unscaledTime;
            if (now < _nextLobbyRefresh) return;
            _nextLobbyRefresh = now + GeometryRefreshSeconds;

            try
            {
                Il2CppSystem.Collections.Generic.List<SNetwork.SNet_Player> slotted = SNetwork.SNet.Slots?.SlottedPlayers;
                if (slotted == null) return;
                int count = slotted.Count;
                for (int i = 0; i < count; i++)
                {
                    SNetwork.SNet_Player member = slotted[i];
                    if (member == null) continue;
                    ulong lookup = member.Lookup;
                    if (lookup == 0) continue;
                    int index = member.PlayerSlotIndex();
                    if (index >= 0) SlotCache[lookup] = index + 1;
                }
            }
            catch (Exception ex) { Warn("lobby-scan", ex); }
        }

        /// <summary>
        /// The override wins when it parses. Otherwise the owner's colour counts only if TagPalette
        /// accepts it, and on false the prefix substitutes its fallback colour.
        /// </summary>
        private static bool TryLobbyColor(Player.PlayerAgent player, out float r, out float g, out float b, out float a)
        {
            r = g = b = 0f; a = 1f;

            if (HasColorOverride(out r, out g, out b, out a)) return true;

            try
            {
                SNetwork.SNet_Player owner = player.Owner;
                if (owner != null)
                {
                    Color c = owner.PlayerColor;
                    r = c.r; g = c.g; b = c.b; a = c.a;
                    return TagPalette.IsUsable(r, g, b, a);
                }
            }
            catch (Exception ex) { Warn("lobby-color", ex); }

            return false;
        }

        /// <summary>
        /// Example: "#FF8000" trims to "FF8000", giving r=1, g≈0.502, b=0. Alpha is always 1,
        /// TrimStart removes any number of leading '#', and non-hex digits make Convert throw,
        /// which returns false.
        /// </summary>
        private static bool HasColorOverride(out float r, out float g, out float b, out float a)
        {
            r = g = b = 0f; a = 1f;
            if (ColorOverride == null) return false;
            string hex = ColorOverride.Value;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            string trimmed = hex.Trim().TrimStart('#');
            if (trimmed.Length != 6) return false;
            try
            {
                r = Convert.ToInt32(trimmed.Substring(0, 2), 16) / 255f;
                g = Convert.ToInt32(trimmed.Substring(2, 2), 16) / 255f;
                b = Convert.ToInt32(trimmed.Substring(4, 2), 16) / 255f;
                a = 1f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null error is ignored. Each reason is logged once, within the MaxReported cap shared
        /// with ReportOnce.
        /// </summary>
        private static void Warn(string reason, Exception error)
        {
            if (error == null) return;
            if (Reported.Count >= MaxReported) return;
            if (!Reported.Add(reason)) return;
            Instance?.Log.LogWarning("[TAG] " + reason + " failed: " + error.GetType().Name + ": " + error.Message);
        }

        /// <summary>
        /// The "plate-" prefix keeps these keys apart from the bare reasons used elsewhere.
        /// </summary>
        internal static void ReportPlateFailure(string reason, Exception error)
        {
            Warn("plate-" + reason, error);
        }

        internal static void ReportDriverFailure(Exception error)
        {
            Warn("driver", error);
        }

        /// <summary>
        /// Uses the same set and cap as Warn, so a reason logged here blocks a Warn with the same
        /// text.
        /// </summary>
        private static void ReportOnce(string reason)
        {
            if (Reported.Count >= MaxReported) return;
            if (!Reported.Add(reason)) return;
            Instance?.Log.LogWarning("[TAG] " + reason + "; the original nickname is left untouched.");
        }

        internal static void LogTag(string message)
        {
            if (LogTags == null || !LogTags.Value) return;
            Instance?.Log.LogInfo("[TAG] " + message);
        }

        private const int MaxReported = 32;

        /// <summary>
        /// Per-nameplate state: the placer, player and colours from registration, and the text
        /// object currently drawn on. It also holds the cached measurement with its key and refresh
        /// time, the ledger of borrowed values and the plate quads.
        /// </summary>
        internal sealed class Marker
        {
            internal PlaceNavMarkerOnGO Placer;
            internal string CallSign;
            internal Rgba Edges;
            internal Rgba Fill;
            internal Player.PlayerAgent Player;
            internal TextMeshPro Text;
            internal float NextGeometryAt;
            internal PlateParts CachedParts;
            internal bool HasParts;
            internal string MeasuredKey;
            internal BorrowLedger Borrow;
            internal IBorrowSink BorrowSink;
            internal readonly PlateView Plate = new PlateView();

            /// <summary>
            /// Also forgets the ledger's window, because that window belonged to the previous text
            /// object.
            /// </summary>
            internal void ForgetText()
            {
                Text = null;
                HasParts = false;
                MeasuredKey = null;
                Borrow.ForgetWindow();
            }
        }

        /// <summary>
        /// Lets the ledger read and write the marker's live text and placer. The getters throw when
        /// the text is gone, but the setters then do nothing and log only write failures.
        /// </summary>
        private sealed class MarkerBorrowSink : IBorrowSink
        {
            private readonly Marker _marker;

            internal MarkerBorrowSink(Marker marker)
            {
                _marker = marker;
            }

            /// <summary>
            /// Null when no text is set, the wrapper was collected, or the check itself throws.
            /// </summary>
            private TextMeshPro LiveText
            {
                get
                {
                    try
                    {
                        TextMeshPro text = _marker.Text;
                        return text != null && !text.WasCollected ? text : null;
                    }
                    catch { return null; }
                }
            }

            public bool ExtraInfoVisible
            {
                get
                {
                    try
                    {
                        PlaceNavMarkerOnGO placer = _marker.Placer;
                        return placer != null && !placer.WasCollected && placer.ExtraInfoVisible;
                    }
                    catch { return false; }
                }
            }

            public void SetExtraInfoVisible(bool visible)
            {
                try
                {
                    PlaceNavMarkerOnGO placer = _marker.Placer;
                    if (placer == null || placer.WasCollected) return;
                    placer.SetExtraInfoVisible(visible);
                }
                catch (Exception ex) { Warn("extra-info-switch", ex); }
            }

            public bool HasWindowTarget
            {
                get { return LiveText != null; }
            }

            public int FirstVisibleCharacter
            {
                get
                {
                    TextMeshPro text = LiveText;
                    // The throw reaches the ledger call, which ApplyPrefixWindow and
                    // ReleasePulseWindow wrap in try blocks.
                    if (text == null) throw new InvalidOperationException("the nameplate text object is gone");
                    return text.firstVisibleCharacter;
                }
            }

            public int MaxVisibleCharacters
            {
                get
                {
                    TextMeshPro text = LiveText;
                    if (text == null) throw new InvalidOperationException("the nameplate text object is gone");
                    return text.maxVisibleCharacters;
                }
            }

            public void SetFirstVisibleCharacter(int first)
            {
                try
                {
                    TextMeshPro text = LiveText;
                    if (text != null) text.firstVisibleCharacter = first;
                }
                catch (Exception ex) { Warn("prefix-window-hide", ex); }
            }

            public void SetMaxVisibleCharacters(int max)
            {
                try
                {
                    TextMeshPro text = LiveText;
                    if (text != null) text.maxVisibleCharacters = max;
                }
                catch (Exception ex) { Warn("prefix-window-hide", ex); }
            }

            // Writes the saved value back only while the text still shows what this mod applied.
            public bool TryRestoreFirstVisibleCharacter(int applied, int saved)
            {
                TextMeshPro text = LiveText;
                if (text == null) return false;
                try
                {
                    if (text.firstVisibleCharacter != applied) return true;
                    if (saved == applied) return true;
                    text.firstVisibleCharacter = saved;
                    return true;
                }
                catch (Exception ex)
                {
                    Warn("prefix-window-restore", ex);
                    return false;
                }
            }

            public bool TryRestoreMaxVisibleCharacters(int applied, int saved)
            {
                TextMeshPro text = LiveText;
                if (text == null) return false;
                try
                {
                    if (text.maxVisibleCharacters != applied) return true;
                    if (saved == applied) return true;
                    text.maxVisibleCharacters = saved;
                    return true;
                }
                catch (Exception ex)
                {
                    Warn("prefix-window-restore", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Targets the UpdateName overload that takes a name and an extra-info string.
        /// </summary>
        [HarmonyPatch(typeof(PlaceNavMarkerOnGO), "UpdateName", new Type[] { typeof(string), typeof(string) })]
        private static class UpdateNamePatch
        {
            // Harmony calls this before applying the patch, so the line appears once at load.
            private static void Prepare()
            {
                Instance?.Log.LogInfo("[PATCH] PlaceNavMarkerOnGO.UpdateName(string name, string extraInfo): prefix rewrites the nickname; extraInfo is passed through untouched outside EMP.");
            }

            // Rewrites the name only after every step succeeds, so any early return keeps the
            // native name. The steps are: player read, scope check, slot, call sign, colour,
            // composition and a well-formedness check. Registration comes last and ties the placer
            // to the marker list.
            private static void Prefix(PlaceNavMarkerOnGO __instance, ref string name, ref string extraInfo)
            {
                try
                {
                    if (Enabled == null || !Enabled.Value) return;
                    if (__instance == null) return;

                    Player.PlayerAgent player;
                    try { player = __instance.m_player; }
                    catch (Exception ex) { Warn("read-m_player", ex); return; }
                    if (player == null) return;

                    bool isLocal;
                    try { isLocal = Player.PlayerManager.IsLocalAgent(player); }
                    catch { return; }
                    // Scope decides from the local-agent flag whether this agent's name is
                    // rewritten.
                    if (!Scope.AppliesTo(true, isLocal)) return;

                    int slot;
                    if (!TryLobbyPosition(player, out slot))
                    {
                        ReportOnce("no-lobby-slot");
                        return;
                    }

                    // The native name is passed through as the fallback when neither nickname
                    // source has text.
                    string callSign = CallSign.Text(Nickname(player, name), slot);

                    float r, g, b, a;
                    if (!TryLobbyColor(player, out r, out g, out b, out a))
                    {
                        // Fallback colour used when there is no override and the lobby colour is
                        // missing or not accepted.
                        r = TagPalette.FallbackR;
                        g = TagPalette.FallbackG;
                        b = TagPalette.FallbackB;
                        a = 1f;
                    }

                    Rgba edges = TagPalette.Edges(r, g, b, a);
                    Rgba fill = TagPalette.Fill(r, g, b, a, PlateOpacity == null ? TagPalette.DefaultFillAlpha : PlateOpacity.Value);
                    // The edge colour is embedded as hex in the composed text; a result that fails
                    // IsWellFormed leaves the name untouched.
                    string composed = TagText.Compose(callSign, edges.ToHex());
                    if (!TagText.IsWellFormed(composed))
                    {
                        ReportOnce("compose-malformed");
                        return;
                    }

                    // The rewritten name is what the native UpdateName then displays. An exception
                    // after this point is caught below, and the new name stays.
                    name = composed;

                    bool emped = EmpBridge.IsEmped;
                    if (emped != _loggedEmpState)
                    {
                        _loggedEmpState = emped;
                        LogTag("emp=" + emped + "; extraInfo=" +
                            (EmpPolicy.HideExtraInfo(emped, HideExtraInfoInEmp.Value) ? "hidden by us" : "kept"));
                    }

                    // Registers only after the name is rewritten, so every registered marker
                    // carries a call sign the text was given.
                    Register(__instance, player, callSign, edges, fill);
                    LogTag($"slot={slot};tag={callSign};color={edges};name='{name}'");
                }
                catch (Exception ex)
                {
                    Warn("prefix", ex);
                }
            }
        }
    }
}
