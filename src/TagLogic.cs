/*
 * Unity-free logic behind the label: the two-character call sign, its hex colour strings, the
 * five-box plate layout around a glyph run, the coloured rich-text wrapper and its validator, and
 * finding the call sign at the end of a text's first line. The emp policy decides when the
 * extra-info row and the name prefix are hidden. ExtraInfoGuard and BorrowLedger apply that policy
 * to an IBorrowSink, saving the row visibility and the visible-character window before overriding
 * them. The window is returned through the sink's guarded restores, and the row is reshown only
 * when the ledger itself hid it; Release undoes both at once.
 */
using System;
using System.Globalization;

namespace SelroTra.HelldiversTag;

/// <summary>Letter and digit: the two characters of a call sign.</summary>
internal static class CallSign
{
    internal const char FallbackLetter = 'P';
    internal const int Length = 2;

    /// <summary>
    /// The first ASCII letter in the nickname, skipping rich-text tags, upper-cased.
    /// </summary>
    internal static char Letter(string nickname)
    {
        // Scans left to right, and a '<' jumps to its next '>'. So "<b>kay" yields 'K', and
        // "émile" yields 'M' because only ASCII letters count; null, empty or letterless names
        // give 'P'.
        int length = nickname == null ? 0 : nickname.Length;
        for (int index = 0; index < length; index++)
        {
            char character = nickname[index];
            if (character == '<')
            {
                int close = nickname.IndexOf('>', index + 1);
                // With no later '>', only the '<' itself is skipped and scanning goes on;
                // otherwise the loop increment steps past the closing '>'.
                if (close > index)
                {
                    index = close;
                }
                continue;
            }

            if ((character >= 'A' && character <= 'Z') ||
                (character >= 'a' && character <= 'z'))
            {
                return char.ToUpperInvariant(character);
            }
        }

        return FallbackLetter;
    }

    /// <summary>1-9 team position, clamped into that range.</summary>
    internal static char Digit(int lobbyPosition)
    {
        // Out-of-range positions clamp: 0 gives '1', 12 gives '9', and 3 stays '3'.
        int clamped = lobbyPosition < 1 ? 1 : (lobbyPosition > 9 ? 9 : lobbyPosition);
        return (char)('0' + clamped);
    }

    internal static string Text(string nickname, int lobbyPosition)
    {
        // For example ("<b>kay", 12) gives "K9".
        return new string(new[] { Letter(nickname), Digit(lobbyPosition) });
    }
}

/// <summary>
/// A colour with float channels, written as '#' followed by eight hex digits - six colour,
/// two alpha.
/// </summary>
internal readonly struct Rgba
{
    internal readonly float R;
    internal readonly float G;
    internal readonly float B;
    internal readonly float A;

    internal Rgba(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    internal string ToHex()
    {
        // Each channel is clamped and rounded by Byte, so (1, 0.5, 0, 1) gives "#FF8000FF".
        return '#' + TagPalette.Byte(R) + TagPalette.Byte(G) + TagPalette.Byte(B) + TagPalette.Byte(A);
    }

    internal Rgba WithAlpha(float alpha)
    {
        return new Rgba(R, G, B, alpha);
    }

    internal Rgba Scaled(float factor)
    {
        // Darkens or brightens the colour channels and leaves alpha unchanged.
        return new Rgba(R * factor, G * factor, B * factor, A);
    }

    public override string ToString()
    {
        return ToHex();
    }
}

/// <summary>
/// The plate's colours: the player's colour at full opacity for the edges and glyph, a
/// darkened copy of it for the fill, and a light fallback when the colour is unusable.
/// </summary>
internal static class TagPalette
{
    /// <summary>
    /// The fallback channels written as hex at full alpha: 0.902 × 255 + 0.5 rounds to 230, "E6",
    /// and likewise "E8" and "E0".
    /// </summary>
    internal const string FallbackGlyph = "#E6E8E0FF";
    internal const float FallbackR = 0.902f;
    internal const float FallbackG = 0.91f;
    internal const float FallbackB = 0.878f;

    /// <summary>
    /// Fill channels are the accent times 0.28, so an accent red of 1 becomes 0.28.
    /// </summary>
    internal const float FillDarken = 0.28f;
    internal const float DefaultFillAlpha = 0.55f;

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static bool IsUsable(float r, float g, float b, float a)
    {
        // Alpha must exceed 0.01; colour channels need only be finite, so values outside 0-1 pass
        // here.
        return IsFinite(r) && IsFinite(g) && IsFinite(b) && a > 0.01f;
    }

    /// <summary>The colour at full opacity, or the fallback when it is unusable.</summary>
    internal static Rgba Accent(float r, float g, float b, float a)
    {
        if (!IsUsable(r, g, b, a))
        {
            return new Rgba(FallbackR, FallbackG, FallbackB, 1f);
        }

        // Input alpha is dropped so the edges and glyph stay opaque; fading comes from the plate
        // alpha passed to Apply.
        return new Rgba(r, g, b, 1f);
    }

    /// <summary>The edges use the accent colour.</summary>
    internal static Rgba Edges(float r, float g, float b, float a)
    {
        return Accent(r, g, b, a);
    }

    internal static Rgba Fill(float r, float g, float b, float a, float opacity)
    {
        Rgba accent = Accent(r, g, b, a);
        // Opacity clamps to 0-1, and a NaN or infinite opacity becomes 0; 1.4 gives 1 and -0.2
        // gives 0.
        float alpha = IsFinite(opacity) ? (opacity < 0f ? 0f : (opacity > 1f ? 1f : opacity)) : 0f;
        return new Rgba(accent.R * FillDarken, accent.G * FillDarken, accent.B * FillDarken, alpha);
    }

    internal static string Glyph(float r, float g, float b, float a)
    {
        return Accent(r, g, b, a).ToHex();
    }

    internal static string FromRgba(float r, float g, float b, float a)
    {
        // Unlike Glyph, keeps the given alpha and applies no fallback.
        return new Rgba(r, g, b, a).ToHex();
    }

    /// <summary>Clamps a channel to 0-1 and rounds it to a two-digit hex byte.</summary>
    internal static string Byte(float value)
    {
        // The conditional binds last, so a negative value yields 0 and anything else is clamped,
        // then scaled: 0.5 × 255 + 0.5 = 128, written "80" in upper-case hex.
        int rounded = (int)(value < 0f ? 0f : (value > 1f ? 1f : value) * 255f + 0.5f);
        if (rounded < 0)
        {
            rounded = 0;
        }
        else if (rounded > 255)
        {
            rounded = 255;
        }

        return rounded.ToString("X2", CultureInfo.InvariantCulture);
    }
}

/// <summary>An axis-aligned rectangle in local space.</summary>
internal readonly struct Box
{
    internal readonly float Left;
    internal readonly float Bottom;
    internal readonly float Right;
    internal readonly float Top;

    internal Box(float left, float bottom, float right, float top)
    {
        Left = left;
        Bottom = bottom;
        Right = right;
        Top = top;
    }

    internal float Width => Right - Left;
    internal float Height => Top - Bottom;
    internal float CenterX => (Left + Right) * 0.5f;
    internal float CenterY => (Bottom + Top) * 0.5f;

    internal bool IsFinite => !float.IsNaN(Left) && !float.IsNaN(Bottom) &&
        !float.IsNaN(Right) && !float.IsNaN(Top) &&
        !float.IsInfinity(Left) && !float.IsInfinity(Bottom) &&
        !float.IsInfinity(Right) && !float.IsInfinity(Top);
}

/// <summary>
/// The plate's five boxes: the fill, the wide left rule, and the top, right and bottom rules.
/// </summary>
internal readonly struct PlateParts
{
    internal readonly Box Fill;
    internal readonly Box Left;
    internal readonly Box Top;
    internal readonly Box Right;
    internal readonly Box Bottom;

    internal PlateParts(Box fill, Box left, Box top, Box right, Box bottom)
    {
        Fill = fill;
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    /// <summary>
    /// Spans from the left rule's left, bottom and top to the top rule's right edge, which for
    /// TryCompose's boxes is the whole plate.
    /// </summary>
    internal Box Outer => new Box(Left.Left, Left.Bottom, Top.Right, Left.Top);
}

/// <summary>
/// A run of glyphs: where it starts, its bounds, its line, and the room above and below it.
/// </summary>
internal readonly struct GlyphRun
{
    internal readonly int Start;
    internal readonly Box Bounds;
    internal readonly int LineNumber;
    internal readonly float RoomAbove;
    internal readonly float RoomBelow;
    internal readonly int CharacterCount;

    internal GlyphRun(int start, Box bounds, int lineNumber, float roomAbove, float roomBelow, int characterCount)
    {
        Start = start;
        Bounds = bounds;
        LineNumber = lineNumber;
        RoomAbove = roomAbove;
        RoomBelow = roomBelow;
        CharacterCount = characterCount;
    }

    /// <summary>A run with unbounded room above and below.</summary>
    internal static GlyphRun Free(int start, Box bounds, int lineNumber, int characterCount)
    {
        // Infinite room always passes TryCompose's room-above and room-below checks.
        return new GlyphRun(
            start,
            bounds,
            lineNumber,
            float.PositiveInfinity,
            float.PositiveInfinity,
            characterCount);
    }
}

/// <summary>
/// The plate's geometry from the glyph run's bounds: padding, rule widths and edge gaps are
/// fixed ratios of the glyph height. A run whose boxes would be non-finite, too small, too
/// large or without room above and below gets no plate.
/// </summary>
internal static class PlateLayout
{
    internal const float LeftRuleRatio = 0.30f;
    internal const float EdgeRatio = 0.07f;
    internal const float PadHorizontalRatio = 0.36f;
    internal const float PadVerticalRatio = 0.13f;
    internal const float MaxOuterVsGlyphRatio = 1.6f;
    internal const float MinGlyphHeight = 0.0001f;
    internal const float MaxOuterSize = 1000000f;
    internal const float EdgeClearanceRatio = 0.05f;

    internal static bool TryCompose(in GlyphRun run, out PlateParts parts)
    {
        // parts stays default whenever false is returned.
        parts = default(PlateParts);
        Box box = run.Bounds;
        if (!box.IsFinite)
        {
            return false;
        }

        float glyphHeight = box.Height;
        if (!(glyphHeight > 0f) || float.IsNaN(glyphHeight) || float.IsInfinity(glyphHeight))
        {
            return false;
        }

        if (glyphHeight < MinGlyphHeight)
        {
            return false;
        }

        if (box.Width <= 0f)
        {
            return false;
        }

        // For a glyph height of 1: left rule 0.30, edges 0.07, gap 0.05, side padding 0.36, top
        // and bottom padding 0.13.
        float body = glyphHeight * LeftRuleRatio;
        float edge = glyphHeight * EdgeRatio;
        float edgeGap = glyphHeight * EdgeClearanceRatio;
        float padH = glyphHeight * PadHorizontalRatio;
        float padV = glyphHeight * PadVerticalRatio;

        // The side padding must clear the wide left rule by the gap: 0.36 − 0.30 = 0.06 of the
        // glyph height, which is at least 0.05.
        if (padH - body < edgeGap)
        {
            return false;
        }

        if (padH - edge < edgeGap)
        {
            return false;
        }

        // For bounds (0,0)-(2,1), the outer rectangle becomes (-0.36,-0.13)-(2.36,1.13).
        float innerLeft = box.Left - padH;
        float innerRight = box.Right + padH;
        float innerBottom = box.Bottom - padV;
        float innerTop = box.Top + padV;

        // Without room for the vertical padding above and below, no plate is drawn.
        if (!(run.RoomAbove >= padV))
        {
            return false;
        }

        if (!(run.RoomBelow >= padV))
        {
            return false;
        }

        // Caps the outer height at 1.6 glyph heights about its centre; the example's 1.26 stays
        // unclamped.
        float outerCap = glyphHeight * MaxOuterVsGlyphRatio;
        if (innerTop - innerBottom > outerCap)
        {
            float centre = (innerTop + innerBottom) * 0.5f;
            innerBottom = centre - outerCap * 0.5f;
            innerTop = centre + outerCap * 0.5f;
        }

        float outerWidth = innerRight - innerLeft;
        float outerHeight = innerTop - innerBottom;

        if (outerWidth <= 0f || outerHeight <= 0f)
        {
            return false;
        }

        // Rejects sizes above one million units in either direction.
        if (outerWidth > MaxOuterSize || outerHeight > MaxOuterSize)
        {
            return false;
        }

        // The padding left above and below the glyph after an edge rule must reach the gap: (1.26
        // − 1) × 0.5 − 0.07 = 0.06.
        if ((outerHeight - glyphHeight) * 0.5f - edge < edgeGap)
        {
            return false;
        }

        // The example leaves 2.72 − 0.30 − 0.07 = 2.35 by 1.26 − 0.14 = 1.12 inside the rules,
        // above the 0.4 and 0.35 minimums.
        float centralWidth = outerWidth - body - edge;
        float centralHeight = outerHeight - edge - edge;
        if (centralWidth < glyphHeight * 0.4f)
        {
            return false;
        }

        if (centralHeight < glyphHeight * 0.35f)
        {
            return false;
        }

        // The left rule runs full height, the top rule from the left rule to the right edge, the
        // right rule up to the top rule, and the bottom rule between them, so no pieces overlap.
        // In the example the fill is (-0.06,-0.06)-(2.29,1.06).
        var fill = new Box(
            innerLeft + body,
            innerBottom + edge,
            innerRight - edge,
            innerTop - edge);
        var left = new Box(innerLeft, innerBottom, innerLeft + body, innerTop);
        var top = new Box(innerLeft + body, innerTop - edge, innerRight, innerTop);
        var right = new Box(innerRight - edge, innerBottom, innerRight, innerTop - edge);
        var bottom = new Box(innerLeft + body, innerBottom, innerRight - edge, innerBottom + edge);
        parts = new PlateParts(fill, left, top, right, bottom);
        return true;
    }
}

/// <summary>
/// Builds the coloured label text, checks label strings, and finds the call sign at the end of a
/// text's first line.
/// </summary>
internal static class TagText
{
    /// <summary>
    /// Longest wrapped label Compose returns; a longer result falls back to the bare call sign.
    /// </summary>
    internal const int MaxLength = 64;

    internal static string Compose(string callSign, string glyph)
    {
        if (string.IsNullOrEmpty(callSign))
        {
            return string.Empty;
        }

        if (string.IsNullOrEmpty(glyph))
        {
            glyph = TagPalette.FallbackGlyph;
        }

        // For example ("K2", "#FF8000FF") gives "<color=#FF8000FF>K2</color>", 27 characters,
        // within 64.
        string text = "<color=" + glyph + ">" + callSign + "</color>";
        if (text.Length > MaxLength)
        {
            return callSign;
        }
        return text;
    }

    internal static bool IsWellFormed(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Accepts only colour tags holding '#' plus eight hex digits, closed by matching
        // "</color>". Depth may never go negative and must end at zero, and every character must
        // be printable ASCII. So Compose's output passes, while "<color=red>" or a stray "<b>"
        // fails.
        int depth = 0;
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] == '<')
            {
                int close = text.IndexOf('>', index + 1);
                if (close < 0)
                {
                    return false;
                }

                string inner = text.Substring(index + 1, close - index - 1);
                if (inner.Length == 0)
                {
                    return false;
                }

                if (inner[0] == '/')
                {
                    if (inner.Substring(1) != "color")
                    {
                        return false;
                    }
                    depth--;
                    if (depth < 0)
                    {
                        return false;
                    }
                }
                else
                {
                    if (!inner.StartsWith("color=", StringComparison.Ordinal))
                    {
                        return false;
                    }
                    // Six for "color=" plus nine for '#' and eight hex digits.
                    if (inner.Length != 6 + 9)
                    {
                        return false;
                    }
                    if (inner[6] != '#')
                    {
                        return false;
                    }
                    for (int hex = 7; hex < inner.Length; hex++)
                    {
                        char c = inner[hex];
                        bool isHex = (c >= '0' && c <= '9') ||
                            (c >= 'a' && c <= 'f') ||
                            (c >= 'A' && c <= 'F');
                        if (!isHex)
                        {
                            return false;
                        }
                    }
                    depth++;
                }

                // Jumps to the tag's '>', so text between tags is checked only by the ASCII test.
                index = close;
            }
        }

        return depth == 0 && IsAsciiOnly(text);
    }

    internal static bool IsAsciiOnly(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];
            // Printable ASCII is 32 to 126, so tabs, newlines and any non-ASCII letter fail.
            if (c < 32 || c > 126)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool TryLocateCallSign(ReadOnlySpan<char> stream, string callSign, out int start)
    {
        start = -1;
        if (callSign == null || callSign.Length == 0)
        {
            return false;
        }

        if (stream.Length < callSign.Length)
        {
            return false;
        }

        // Only the first line is searched, and the call sign must end it apart from trailing
        // padding.
        int lineEnd = FirstLineEnd(stream);
        if (lineEnd < callSign.Length)
        {
            return false;
        }

        // For "Kay K2  \nmore" and "K2", the line ends at 8, padding is skipped back to index 5,
        // and the candidate start is 4, which matches.
        int pad = lineEnd - 1;
        while (pad >= 0 && IsPad(stream[pad]))
        {
            pad--;
        }

        int candidate = pad - callSign.Length + 1;
        // Trailing padding may leave fewer characters than the call sign needs.
        if (candidate < 0)
        {
            return false;
        }

        if (!Matches(stream, candidate, callSign))
        {
            return false;
        }

        start = candidate;
        return true;
    }

    private static bool Matches(ReadOnlySpan<char> stream, int start, string callSign)
    {
        // Ordinal character comparison after a bounds check.
        if (start < 0 || start + callSign.Length > stream.Length)
        {
            return false;
        }

        for (int index = 0; index < callSign.Length; index++)
        {
            if (stream[start + index] != callSign[index])
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsPad(char c)
    {
        // Space, no-break space, tab and NUL count as padding.
        return c == ' ' || c == '\u00A0' || c == '\t' || c == '\0';
    }

    internal static int FirstLineEnd(string text)
    {
        // A null string counts as an empty first line.
        return text == null ? 0 : FirstLineEnd(text.AsSpan());
    }

    internal static int FirstLineEnd(ReadOnlySpan<char> text)
    {
        // Returns the index of the first '\n' or '\r', or the whole length when there is none.
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] == '\n' || text[index] == '\r')
            {
                return index;
            }
        }
        return text.Length;
    }
}

/// <summary>
/// What draws and what hides under the emp state - plain functions of the inputs.
/// </summary>
internal static class EmpPolicy
{
    /// <summary>
    /// Drawing depends only on the feature switch, never on the emp state.
    /// </summary>
    internal static bool DrawTag(bool featureEnabled)
    {
        return featureEnabled;
    }

    internal static bool KeepExtraInfo(bool empActive)
    {
        return !empActive;
    }

    internal static bool HideExtraInfo(bool empActive, bool hideExtraInEmp)
    {
        return empActive && hideExtraInEmp;
    }

    /// <summary>
    /// Same condition as HideExtraInfo, named for the visible-character window.
    /// </summary>
    internal static bool HidesPrefix(bool empActive, bool hideExtraInEmp)
    {
        return empActive && hideExtraInEmp;
    }

    internal static bool HidePrefix(bool empActive, bool hideExtraInEmp, int prefixCharacters)
    {
        // A zero or negative prefix leaves nothing to hide, so the window is not borrowed.
        return HidesPrefix(empActive, hideExtraInEmp) && prefixCharacters > 0;
    }
}

/// <summary>
/// Under the emp scope a hide request for a registered teammate's marker is skipped.
/// </summary>
internal static class EmpMarkerVisibility
{
    internal static bool SkipHide(bool empScope, bool requestedVisible, bool isRegisteredTeammate)
    {
        // Shows and non-teammate hides always go through; only a hide of a registered teammate
        // under emp scope is skipped.
        return empScope && !requestedVisible && isRegisteredTeammate;
    }
}

/// <summary>
/// Hides the extra-info row while wanted and restores it afterwards, but only when this
/// guard was the one that hid it.
/// </summary>
internal struct ExtraInfoGuard
{
    /// <summary>
    /// Set when this guard hid the row; it decides whether a later Step may show the row again.
    /// </summary>
    internal bool HiddenByUs;

    /// <summary>
    /// Returns true when the state changed; setHidden and setVisible are never both set.
    /// </summary>
    internal bool Step(bool hideWanted, bool visibleNow, out bool setHidden, out bool setVisible)
    {
        setHidden = false;
        setVisible = false;
        if (hideWanted)
        {
            // Already hidden means nothing to write, and HiddenByUs keeps its value, so a row
            // hidden by something else is never reshown by this guard.
            if (!visibleNow)
            {
                return false;
            }

            // Also re-hides a row that was shown again while hiding is still wanted.
            setHidden = true;
            HiddenByUs = true;
            return true;
        }

        if (!HiddenByUs)
        {
            return false;
        }

        // Shows the row only if it is still hidden; either way the flag clears.
        if (!visibleNow)
        {
            setVisible = true;
        }
        HiddenByUs = false;
        return true;
    }
}

/// <summary>
/// Tracks what was borrowed from a sink - the extra-info row and the visible-character
/// window - and restores each value only while the sink still shows the value applied.
/// </summary>
internal struct BorrowLedger
{
    internal ExtraInfoGuard Extra;

    /// <summary>
    /// Each half of the window is held separately, so one restore can succeed while the other is
    /// retried.
    /// </summary>
    internal bool FirstHeld;
    internal bool MaxHeld;
    /// <summary>
    /// Values read from the sink before the first override of each hold.
    /// </summary>
    internal int WindowSavedFirst;
    internal int WindowSavedMax;
    /// <summary>
    /// Values last written, which the guarded restores compare against.
    /// </summary>
    internal int WindowAppliedFirst;
    internal int WindowAppliedMax;

    internal bool WindowHeld => FirstHeld || MaxHeld;

    internal void TickExtraInfo(IBorrowSink sink, bool emp, bool hideExtraInEmp)
    {
        if (sink == null)
        {
            return;
        }

        bool hideExtra = EmpPolicy.HideExtraInfo(emp, hideExtraInEmp);
        bool setHidden, setVisible;
        // Nothing is written unless Step reports a change.
        if (!Extra.Step(hideExtra, sink.ExtraInfoVisible, out setHidden, out setVisible))
        {
            return;
        }

        if (setHidden)
        {
            sink.SetExtraInfoVisible(false);
        }
        if (setVisible)
        {
            sink.SetExtraInfoVisible(true);
        }
    }

    internal void TickWindow(IBorrowSink sink, bool emp, bool hideExtraInEmp, int prefixCharacters, int callSignLength)
    {
        if (sink == null)
        {
            return;
        }

        // With no window target there is nothing to restore, so the holds are dropped without
        // writing.
        if (!sink.HasWindowTarget)
        {
            ForgetWindow();
            return;
        }

        bool hidePrefix = EmpPolicy.HidePrefix(emp, hideExtraInEmp, prefixCharacters);
        if (!hidePrefix)
        {
            ReleaseWindow(sink);
            return;
        }

        // Saved values are read only when a hold begins, so later ticks never save this ledger's
        // own applied values as the originals.
        bool takeFirst = !FirstHeld;
        bool takeMax = !MaxHeld;
        if (takeFirst)
        {
            WindowSavedFirst = sink.FirstVisibleCharacter;
        }
        if (takeMax)
        {
            WindowSavedMax = sink.MaxVisibleCharacters;
        }
        // For example, a 5-character prefix and a 2-character call sign apply first 5 and max 7.
        WindowAppliedFirst = prefixCharacters;
        WindowAppliedMax = prefixCharacters + callSignLength;
        if (takeFirst)
        {
            FirstHeld = true;
        }
        if (takeMax)
        {
            MaxHeld = true;
        }

        // Writes only when the sink differs, so steady ticks make no writes.
        if (sink.FirstVisibleCharacter != WindowAppliedFirst)
        {
            sink.SetFirstVisibleCharacter(WindowAppliedFirst);
        }
        if (sink.MaxVisibleCharacters != WindowAppliedMax)
        {
            sink.SetMaxVisibleCharacters(WindowAppliedMax);
        }
    }

    internal void ReleaseWindowWhenHidingEnds(IBorrowSink sink, bool emp, bool hideExtraInEmp)
    {
        if (!WindowHeld)
        {
            return;
        }

        // Keeps the window while prefix hiding still applies, whatever the prefix length.
        if (EmpPolicy.HidesPrefix(emp, hideExtraInEmp))
        {
            return;
        }

        ReleaseWindow(sink);
    }

    internal void ReleaseWindow(IBorrowSink sink)
    {
        if (!WindowHeld)
        {
            return;
        }

        // A missing sink or target means the values cannot be restored, so the holds are
        // forgotten.
        if (sink == null || !sink.HasWindowTarget)
        {
            ForgetWindow();
            return;
        }

        // Each hold clears only when the sink accepts the restore; a refused one stays held and a
        // later release retries.
        if (FirstHeld && sink.TryRestoreFirstVisibleCharacter(WindowAppliedFirst, WindowSavedFirst))
        {
            FirstHeld = false;
        }

        if (MaxHeld && sink.TryRestoreMaxVisibleCharacters(WindowAppliedMax, WindowSavedMax))
        {
            MaxHeld = false;
        }
    }

    internal void ForgetWindow()
    {
        FirstHeld = false;
        MaxHeld = false;
    }

    internal void Release(IBorrowSink sink)
    {
        // Undoes both borrows: the window first, then the extra-info row.
        ReleaseWindow(sink);

        if (!Extra.HiddenByUs)
        {
            return;
        }

        // The flag clears before the null check, so it never outlives a missing sink.
        Extra.HiddenByUs = false;
        if (sink == null)
        {
            return;
        }

        // Shows the row only if it is still hidden.
        if (!sink.ExtraInfoVisible)
        {
            sink.SetExtraInfoVisible(true);
        }
    }
}

internal static class Scope
{
    /// <summary>
    /// The feature applies to every player except the local one.
    /// </summary>
    internal static bool AppliesTo(bool featureEnabled, bool isLocalPlayer)
    {
        return featureEnabled && !isLocalPlayer;
    }
}

/// <summary>
/// What the ledger borrows from: the extra-info row and the name's visible-character
/// window, with guarded restores that only write back while the applied value still stands.
/// </summary>
internal interface IBorrowSink
{
    bool ExtraInfoVisible { get; }
    void SetExtraInfoVisible(bool visible);

    /// <summary>
    /// When false, the ledger drops its window holds without reading or writing the window members.
    /// </summary>
    bool HasWindowTarget { get; }
    int FirstVisibleCharacter { get; }
    int MaxVisibleCharacters { get; }
    void SetFirstVisibleCharacter(int first);
    void SetMaxVisibleCharacters(int max);
    /// <summary>
    /// A false result keeps the ledger's hold on that value.
    /// </summary>
    bool TryRestoreFirstVisibleCharacter(int applied, int saved);
    bool TryRestoreMaxVisibleCharacters(int applied, int saved);
}

internal static class PluginInfo
{
    /// <summary>
    /// The Guid is the same string as the namespace.
    /// </summary>
    internal const string Guid = "SelroTra.HelldiversTag";
    internal const string Name = "HelldiversTag";
    internal const string Version = "1.0.3";
}
