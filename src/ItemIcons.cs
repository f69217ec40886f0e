/*
 * Builds HUD icon sprites by rendering an item's mesh on the CPU and caches them by mesh name,
 * paint slot and paint. Get reads the mesh and its material colours and builds a colour lookup
 * that replaces one material slot with a paint sample. It then calls Render, which rotates, fits,
 * rasterises with a depth buffer, downsamples and adds a dark halo before uploading a texture.
 * ShowInLocalSlots pushes a finished sprite into the local player's inventory slot images. Failed
 * or null renders are not cached, so they are retried on the next call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalBikesAndCarts;

/// <summary>
/// The little picture that stands for an item in the HUD slots.
///
/// The icon is rendered in software from the item's own mesh and its paint, shaded by a fixed
/// light, on a dark backing that follows the item's outline.
///
/// Needs isReadable on the mesh; an item whose mesh is not readable keeps its default icon.
/// </summary>
internal static class ItemIcons
{
    /// <summary>
    /// Side of the final icon in pixels.
    /// </summary>
    private const int Size = 256;
    /// <summary>
    /// Renders at twice the size per axis (512×512) and averages each 2×2 block into one pixel.
    /// </summary>
    private const int Supersample = 2;

    /// <summary>
    /// Keyed by mesh name rather than by instance, so meshes that share a name share icons.
    /// </summary>
    private static readonly Dictionary<string, Sprite> cache = new();

    /// <summary>Unity is Y up, the light comes from the upper left of the viewer.</summary>
    private static readonly Vector3 LightDirection = new Vector3(-0.45f, 0.75f, -0.5f).normalized;

    /// <summary>
    /// The item's icon: its mesh, painted with one of its paints, drawn from a fixed angle.
    /// </summary>
    /// <param name="paintSlot">The mesh's material slot the paint lands on.</param>
    /// <param name="paint">0 for the item as it was made, otherwise the paint to sample.</param>
    public static Sprite Get(GameObject item, int paintSlot, int paint)
    {
        // Uses the first MeshFilter found, and the renderer must sit on that same object.
        var filter = item.GetComponentInChildren<MeshFilter>();
        var renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
        if (filter == null || renderer == null || filter.sharedMesh == null) return null;

        var mesh = filter.sharedMesh;
        var key = mesh.name + "/" + paintSlot + "/" + paint;
        // A destroyed sprite compares equal to null in Unity, so it gets rebuilt.
        if (cache.TryGetValue(key, out var cached) && cached != null) return cached;

        // Vertex and triangle arrays can't be read from a non-readable mesh. Nothing is cached
        // here, so the warning repeats on every call.
        if (!mesh.isReadable)
        {
            Plugin.Logger.LogWarning($"Mesh {mesh.name} is not readable; its item keeps the default icon.");
            return null;
        }

        var materials = renderer.sharedMaterials;
        var baseColors = new Color[materials.Length];
        for (var i = 0; i < materials.Length; i++)
        {
            var material = materials[i];
            baseColors[i] = material != null && material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : Color.grey;
        }

        Color colorOf(int submesh, Vector2 uv)
        {
            // Assumes submesh index equals material slot index. Only the painted slot samples by
            // UV, and every other slot is flat colour.
            if (submesh == paintSlot && paint != Paints.Factory) return Paints.Sample(paint, uv);
            return submesh < baseColors.Length ? baseColors[submesh] : Color.grey;
        }

        try
        {
            var sprite = Render(mesh, colorOf);
            if (sprite != null) cache[key] = sprite;
            return sprite;
        }
        catch (System.Exception error)
        {
            Plugin.Logger.LogWarning($"Could not draw the icon of {mesh.name}: {error}");
            return null;
        }
    }

    /// <summary>
    /// Rasterises a mesh from a fixed camera angle: triangles depth buffered and shaded by their
    /// normal, downsampled from a supersampled buffer, then laid over a dark backing that spreads
    /// only a few pixels beyond the item's coverage.
    /// </summary>
    private static Sprite Render(Mesh mesh, System.Func<int, Vector2, Color> colorOf)
    {
        var vertices = mesh.vertices;
        var uv = mesh.uv;
        if (vertices.Length == 0) return null;

        // Yaw of 45° about Y applied first, then a pitch of -50° about X, giving an elevated
        // three-quarter view.
        var camera = Quaternion.Euler(-50f, 0f, 0f) * Quaternion.Euler(0f, 45f, 0f);
        var view = new Vector3[vertices.Length];
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        for (var i = 0; i < vertices.Length; i++)
        {
            var v = camera * vertices[i];
            view[i] = v;
            // The Vector2 conversion drops z, so the bounds cover screen x and y only.
            min = Vector2.Min(min, v);
            max = Vector2.Max(max, v);
        }

        const int W = Size * Supersample;
        // The larger side sets the scale, and the 1e-5 floor avoids dividing by zero for a
        // point-like mesh.
        var extent = Mathf.Max(max.x - min.x, max.y - min.y, 1e-5f);
        // Fits the longer side into 84% of the buffer: 430 of 512 pixels, leaving about 41 px of
        // margin per side, which keeps room for the halo after downsampling.
        var scale = W * 0.84f / extent;
        var center = (min + max) * 0.5f;
        for (var i = 0; i < view.Length; i++)
        {
            var v = view[i];
            // Centres the bounds at W/2. Y stays up because SetPixels puts row 0 at the texture's
            // bottom.
            view[i] = new Vector3((v.x - center.x) * scale + W * 0.5f, (v.y - center.y) * scale + W * 0.5f, v.z);
        }

        var pixels = new Color[W * W];
        var depth = new float[W * W];
        for (var i = 0; i < depth.Length; i++) depth[i] = float.MaxValue;

        for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
        {
            var triangles = mesh.GetTriangles(submesh);
            // The t + 2 bound drops a trailing incomplete triple.
            for (var t = 0; t + 2 < triangles.Length; t += 3)
            {
                var a = triangles[t];
                var b = triangles[t + 1];
                var c = triangles[t + 2];
                var pa = view[a];
                var pb = view[b];
                var pc = view[c];

                var normal = Vector3.Cross(camera * (vertices[b] - vertices[a]), camera * (vertices[c] - vertices[a])).normalized;
                // Flips normals to face the viewer, so back faces shade like front faces.
                if (normal.z > 0) normal = -normal;
                // Shade runs from 0.45 to 1.05. Channels pushed above 1 are clamped during
                // downsampling.
                var shade = 0.45f + 0.6f * Mathf.Max(0f, Vector3.Dot(normal, LightDirection));

                var uvA = a < uv.Length ? uv[a] : Vector2.zero;
                var uvB = b < uv.Length ? uv[b] : Vector2.zero;
                var uvC = c < uv.Length ? uv[c] : Vector2.zero;

                // Twice the signed screen area. Near-zero (edge-on) triangles are skipped, which
                // also protects the divisions below.
                var area = (pb.y - pc.y) * (pa.x - pc.x) + (pc.x - pb.x) * (pa.y - pc.y);
                if (Mathf.Abs(area) < 1e-6f) continue;

                // The bounding box is clamped to the buffer, so off-screen parts are cut off.
                var minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.x, Mathf.Min(pb.x, pc.x))));
                var maxX = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(pa.x, Mathf.Max(pb.x, pc.x))));
                var minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.y, Mathf.Min(pb.y, pc.y))));
                var maxY = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(pa.y, Mathf.Max(pb.y, pc.y))));

                for (var row = minY; row <= maxY; row++)
                {
                    var y = row + 0.5f;
                    for (var column = minX; column <= maxX; column++)
                    {
                        var x = column + 0.5f;
                        // Barycentric weights, sampled at pixel centres. Dividing by the signed
                        // area makes them positive inside for either winding.
                        var wA = ((pb.y - pc.y) * (x - pc.x) + (pc.x - pb.x) * (y - pc.y)) / area;
                        var wB = ((pc.y - pa.y) * (x - pc.x) + (pa.x - pc.x) * (y - pc.y)) / area;
                        var wC = 1f - wA - wB;
                        if (wA < 0 || wB < 0 || wC < 0) continue;

                        var z = wA * pa.z + wB * pb.z + wC * pc.z;
                        var index = row * W + column;
                        // Smaller z is nearer and wins; on a tie the first triangle drawn keeps
                        // the pixel.
                        if (z >= depth[index]) continue;
                        depth[index] = z;

                        // Linear UV interpolation is exact here because the projection is
                        // orthographic.
                        var uvAt = uvA * wA + uvB * wB + uvC * wC;
                        var color = colorOf(submesh, uvAt);
                        // Covered samples are opaque, and untouched ones keep the default
                        // transparent black.
                        pixels[index] = new Color(color.r * shade, color.g * shade, color.b * shade, 1f);
                    }
                }
            }
        }

        var downsampled = new Color[Size * Size];
        const float samplesPerPixel = Supersample * Supersample;
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var sum = Color.clear;
                for (var sy = 0; sy < Supersample; sy++)
                    for (var sx = 0; sx < Supersample; sx++)
                    {
                        var p = pixels[(y * Supersample + sy) * W + x * Supersample + sx];
                        // Premultiplied sum: if 2 of 4 samples are red, alpha = 2/4 = 0.5 and
                        // colour = 2/2 = full red, with no darkening at edges.
                        sum += new Color(p.r * p.a, p.g * p.a, p.b * p.a, p.a);
                    }

                var alpha = sum.a / samplesPerPixel;
                downsampled[y * Size + x] = alpha > 0
                    ? new Color(Mathf.Clamp01(sum.r / sum.a), Mathf.Clamp01(sum.g / sum.a), Mathf.Clamp01(sum.b / sum.a), alpha)
                    : Color.clear;
            }
        }

        var withBacking = new Color[downsampled.Length];
        var backing = new Color(0.05f, 0.05f, 0.06f);
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var current = downsampled[y * Size + x];
                var coverage = 0f;
                // Coverage is the highest alpha within a 3-pixel disc. The outer loop stops once
                // coverage reaches 1.
                for (var dy = -3; dy <= 3 && coverage < 1f; dy++)
                {
                    var yy = y + dy;
                    if (yy < 0 || yy >= Size) continue;
                    for (var dx = -3; dx <= 3; dx++)
                    {
                        var xx = x + dx;
                        if (xx < 0 || xx >= Size) continue;
                        if (dx * dx + dy * dy > 9) continue;
                        coverage = Mathf.Max(coverage, downsampled[yy * Size + xx].a);
                    }
                }

                // Draws the item over the backing, whose opacity is the coverage. With current
                // alpha 0.5 and coverage 1, outA is 1 and the pixel is half item, half backing.
                var outA = current.a + coverage * (1f - current.a);
                var blend = outA > 0f ? (new Color(current.r, current.g, current.b) * current.a + backing * coverage * (1f - current.a)) / outA : Color.clear;
                withBacking[y * Size + x] = new Color(blend.r, blend.g, blend.b, outA);
            }
        }

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false)
        {
            name = "LethalBikesAndCartsIcon_" + mesh.name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        texture.SetPixels(withBacking);
        // Builds no mipmaps and releases the CPU copy, so the texture can't be read back
        // afterwards.
        texture.Apply(false, true);

        // Centre pivot at 100 pixels per unit.
        var sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = texture.name;
        return sprite;
    }

    /// <summary>
    /// Puts the sprite into the local player's HUD slots that hold the item.
    /// </summary>
    public static void ShowInLocalSlots(GrabbableObject item, Sprite sprite)
    {
        if (sprite == null || HUDManager.Instance == null || GameNetworkManager.Instance == null) return;
        var local = GameNetworkManager.Instance.localPlayerController;
        // Acts only when the item is held by the local player.
        if (local == null || item.playerHeldBy != local) return;

        var icons = HUDManager.Instance.itemSlotIcons;
        // Bounded by both arrays, so a slot with no icon image is skipped.
        for (var i = 0; i < local.ItemSlots.Length && i < icons.Length; i++)
            if (local.ItemSlots[i] == item) icons[i].sprite = sprite;

        if (local.ItemOnlySlot == item && HUDManager.Instance.itemOnlySlotIcon != null)
            HUDManager.Instance.itemOnlySlotIcon.sprite = sprite;
    }
}
