/*
 * Draws a plate from five tinted SpriteRenderers under one container object, each the same cached
 * one-unit white sprite scaled to its box. Attach builds the pieces once per parent. Apply places,
 * tints and sorts them every frame and hides all of them if any piece fails; Hide switches them
 * off and Detach destroys the container. Build failures are counted across all plates, and after
 * four, or once the sprite cannot be made, Attach refuses for the rest of the run.
 */
using System;
using UnityEngine;

namespace SelroTra.HelldiversTag;

/// <summary>
/// The plate as five sprite pieces under one container: the fill and four edge rules,
/// each a scaled white sprite tinted per frame.
/// </summary>
internal sealed class PlateView
{
    private const string ContainerName = "HelldiversTagPlate";

    /// <summary>
    /// One 1x1 white sprite built on first use and shared by every plate; each piece gets its size
    /// from scale and its colour from tint.
    /// </summary>
    private static Sprite _whiteSprite;
    private const int MaxBuildFailures = 4;
    /// <summary>
    /// Counts thrown builds across all plates; at MaxBuildFailures (4) Attach stops trying.
    /// </summary>
    private static int _buildFailures;
    private static bool _resourceUnavailable;

    /// <summary>A failed Unity resource fetch is environmental and permanent for the run.</summary>
    internal static bool BuildDisabled => _resourceUnavailable || _buildFailures >= MaxBuildFailures;

    /// <summary>
    /// Slot order used by Apply: 0 fill, 1 left, 2 top, 3 right, 4 bottom.
    /// </summary>
    private readonly SpriteRenderer[] _parts = new SpriteRenderer[5];
    private GameObject _root;
    private Transform _parent;

    /// <summary>
    /// Unity's overloaded null check also treats a destroyed object as null, so a plate whose
    /// parent was destroyed reads as not alive.
    /// </summary>
    internal bool Alive => _root != null && _parent != null;

    /// <summary>The transform the pieces parent under.</summary>
    internal Transform Parent => _parent;

    /// <summary>The fill piece decides whether the plate is showing.</summary>
    internal bool Visible
    {
        get
        {
            SpriteRenderer fill = _parts[0];
            return fill != null && fill.enabled;
        }
    }

    /// <summary>
    /// Builds the pieces under the given parent; an existing plate on the same parent is kept.
    /// </summary>
    internal bool Attach(Transform parent)
    {
        if (parent == null)
        {
            return false;
        }

        // Re-attaching to the same parent every frame keeps the existing pieces instead of
        // rebuilding them.
        if (Alive && _parent == parent)
        {
            return true;
        }

        if (BuildDisabled)
        {
            return false;
        }

        // Tears down any plate on a different parent before building the new one.
        Detach();
        try
        {
            GameObject root = new GameObject(ContainerName);
            // Stored before the remaining setup so a throw below lets Detach destroy the
            // half-built container.
            _root = root;
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            root.layer = parent.gameObject.layer;

            Sprite sprite = WhiteSprite();
            if (sprite == null)
            {
                // A failed resource fetch is environmental and permanent for this runtime -
                // show nothing, never request a rebuild.
                _resourceUnavailable = true;
                Detach();
                return false;
            }

            for (int index = 0; index < _parts.Length; index++)
            {
                GameObject child = new GameObject("Part" + index.ToString());
                child.transform.SetParent(root.transform, false);
                child.layer = root.layer;

                SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                // Pieces stay off until Apply has placed and tinted them.
                renderer.enabled = false;
                _parts[index] = renderer;
            }

            // Set last, so Alive becomes true only once all five pieces exist.
            _parent = parent;
            return true;
        }
        catch (Exception e)
        {
            _buildFailures++;
            Plugin.ReportPlateFailure("build", e);
            Detach();
            return false;
        }
    }

    /// <summary>Goes dark without tearing the pieces down.</summary>
    internal void Hide()
    {
        for (int index = 0; index < _parts.Length; index++)
        {
            SpriteRenderer renderer = _parts[index];
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
    }

    /// <summary>Destroys every piece and drops the parent reference.</summary>
    internal void Detach()
    {
        for (int index = 0; index < _parts.Length; index++)
        {
            _parts[index] = null;
        }

        if (_root != null)
        {
            try
            {
                UnityEngine.Object.Destroy(_root);
            }
            catch
            {
                // A parent that already went away takes ours with it.
            }
        }

        _root = null;
        _parent = null;
    }

    /// <summary>
    /// Places the five pieces for one frame: each scaled to its box around its centre,
    /// each colour's alpha multiplied by the one plate alpha.
    /// </summary>
    internal bool Apply(in PlateParts parts, in Rgba edges, in Rgba fill, float alpha,
        int sortingLayerId, int sortingOrder)
    {
        if (!Alive)
        {
            return false;
        }

        // An alpha of NaN or at most 0.002 hides the plate; for example 0.001 hides it and returns
        // false.
        if (float.IsNaN(alpha) || alpha <= 0.002f)
        {
            Hide();
            return false;
        }

        if (alpha > 1f)
        {
            alpha = 1f;
        }

        // Compound &= still evaluates every Place call, so all pieces are updated; if any fails,
        // the whole plate is hidden rather than shown in part.
        bool all = true;
        try
        {
            all &= Place(0, parts.Fill, fill, alpha, sortingLayerId, sortingOrder);
            all &= Place(1, parts.Left, edges, alpha, sortingLayerId, sortingOrder);
            all &= Place(2, parts.Top, edges, alpha, sortingLayerId, sortingOrder);
            all &= Place(3, parts.Right, edges, alpha, sortingLayerId, sortingOrder);
            all &= Place(4, parts.Bottom, edges, alpha, sortingLayerId, sortingOrder);
            if (!all)
            {
                Hide();
            }
            return all;
        }
        catch (Exception e)
        {
            // A piece that went away mid-frame ends the plate, never crashes the frame.
            Plugin.ReportPlateFailure("apply", e);
            Hide();
            return false;
        }
    }

    private bool Place(int slot, in Box box, in Rgba colour, float alpha, int sortingLayerId, int sortingOrder)
    {
        SpriteRenderer renderer = _parts[slot];
        if (renderer == null)
        {
            return false;
        }

        float width = box.Width;
        float height = box.Height;
        // Rejects zero, negative, NaN and infinite sizes, turning the piece off and failing the
        // plate.
        if (!(width > 0f) || !(height > 0f) || float.IsNaN(width) || float.IsNaN(height) ||
            float.IsInfinity(width) || float.IsInfinity(height))
        {
            renderer.enabled = false;
            return false;
        }

        Transform transform = renderer.transform;
        // The sprite is one unit square with a centred pivot, so a box from (0,0) to (2,1) becomes
        // position (1,0.5) and scale (2,1).
        transform.localPosition = new Vector3(box.CenterX, box.CenterY, 0f);
        transform.localScale = new Vector3(width, height, 1f);
        // A plate alpha of 0.5 gives edges 1 × 0.5 = 0.5 and a default fill 0.55 × 0.5 = 0.275.
        renderer.color = new Color(colour.R, colour.G, colour.B, colour.A * alpha);
        renderer.sortingLayerID = sortingLayerId;
        renderer.sortingOrder = sortingOrder;
        renderer.enabled = true;
        return true;
    }

    private static Sprite WhiteSprite()
    {
        if (_whiteSprite != null)
        {
            return _whiteSprite;
        }

        try
        {
            // A single point-filtered, clamped texel, so scaling it keeps flat, solid edges.
            var pixels = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                name = "HelldiversTagWhite",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point
            };
            pixels.SetPixel(0, 0, Color.white);
            // Uploads without mipmaps and marks the texture no longer readable from the CPU.
            pixels.Apply(false, true);
            // One pixel per unit with a centred pivot makes the sprite exactly one unit wide and
            // tall.
            var sprite = Sprite.Create(pixels, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            sprite.name = "HelldiversTagWhite";
            _whiteSprite = sprite;
            return _whiteSprite;
        }
        catch (Exception e)
        {
            _resourceUnavailable = true;
            Plugin.ReportPlateFailure("sprite", e);
            return null;
        }
    }
}
