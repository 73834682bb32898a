/*
 * Stand-in for TextMeshPro, which these machines lack. textInfo is laid out from the text on each
 * read: rich-text tags are stripped, each remaining character (line breaks too) gets one
 * characterInfo in a monospace cell 0.6 font heights wide, lines stand 1.5 font heights apart,
 * spaces and characters outside firstVisibleCharacter..maxVisibleCharacters are not visible, and a
 * character's vertex colour comes from the innermost <color> tag, else from the text colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public int lineNumber;
        public bool isVisible;
        public Vector3 topLeft, topRight, bottomLeft, bottomRight;
        public Color32 color;
    }

    public sealed class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo;
    }

    public class TMP_Text : MaskableGraphic
    {
        private const float CellWidth = 0.6f;
        private const float LineSpacing = 1.5f;

        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public string text { get; set; } = "";
        public int firstVisibleCharacter { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;

        public TMP_TextInfo textInfo
        {
            get
            {
                var glyphs = new List<TMP_CharacterInfo>();
                var colours = new Stack<Color32>();
                colours.Push(new Color32(Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a)));
                int line = 0, column = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    int close = c == '<' ? text.IndexOf('>', i + 1) : -1;
                    // Every <...> pair is dropped here, even unknown tags that TextMeshPro prints
                    // as text. Only #RRGGBB and #RRGGBBAA push a colour, so named colours and
                    // three- or four-digit forms, which TextMeshPro reads, push nothing, and their
                    // closing tag pops an enclosing colour.
                    if (close > i)
                    {
                        string tag = text.Substring(i + 1, close - i - 1);
                        if (tag.StartsWith("color=#", StringComparison.Ordinal)) colours.Push(ParseColour(tag.Substring(7), colours.Peek()));
                        else if (tag == "/color" && colours.Count > 1) colours.Pop();
                        i = close;
                        continue;
                    }
                    int index = glyphs.Count;
                    float left = column * CellWidth, bottom = -line * LineSpacing;
                    glyphs.Add(new TMP_CharacterInfo
                    {
                        character = c,
                        lineNumber = line,
                        isVisible = !char.IsWhiteSpace(c) && index >= firstVisibleCharacter && index < maxVisibleCharacters,
                        bottomLeft = new Vector3(left, bottom, 0f),
                        topLeft = new Vector3(left, bottom + 1f, 0f),
                        topRight = new Vector3(left + CellWidth, bottom + 1f, 0f),
                        bottomRight = new Vector3(left + CellWidth, bottom, 0f),
                        color = colours.Peek(),
                    });
                    if (c == '\n') { line++; column = 0; }
                    else column++;
                }
                return new TMP_TextInfo { characterCount = glyphs.Count, characterInfo = glyphs.ToArray() };
            }
        }

        private static byte Byte(float channel) => (byte)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);

        /// <summary>RRGGBB or RRGGBBAA; anything else keeps the enclosing colour.</summary>
        private static Color32 ParseColour(string hex, Color32 enclosing)
        {
            if ((hex.Length != 6 && hex.Length != 8) ||
                !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return enclosing;
            if (hex.Length == 6) value = (value << 8) | 0xFF;
            return new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }
    }

    public sealed class TextMeshPro : TMP_Text
    {
        public TextMeshPro(IntPtr pointer) : base(pointer) { }

        public Renderer m_renderer;

        private void Awake() => m_renderer = gameObject.AddComponent<Renderer>();
    }
}
