/*
 * Holds the table of finishes and turns an index into a material for a renderer slot. Solid
 * finishes only tint a copy of the template material. Pattern finishes fill a 256 by 256 pixel
 * array from procedural functions, keep it in a cache, and upload it as a tiling texture.
 * Materials and pixels are cached per index, so every vehicle or tin wearing a finish shares one
 * material. Init must run before GetMaterial or Burnt can return anything; until then they return
 * null and Apply leaves the renderer alone. All the pattern functions are built on lattices that
 * wrap, so each texture tiles with no seam.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalBikesAndCarts;

// How a finish fills its texture; Solid has none and only tints.
internal enum Pattern
{
    Solid, Flames, Camo, Zebra, Ladybug, Hazard, Checker, Rainbow, Galaxy, Leopard, Cow, Radioactive, Rust, Hearts,
}

internal sealed class Finish
{
    public readonly string Name;
    public readonly Pattern Pattern;
    public readonly Color Color;
    /// <summary>
    /// Size of one pattern repeat in UV units: the texture scale is 1 / Tile, so 2.5 gives 0.4 and
    /// one repeat spans 2.5 UV.
    /// </summary>
    public readonly float Tile;
    public readonly float Metallic;
    public readonly float Smoothness;
    /// <summary>
    /// Left at the default black, the finish gets no emission.
    /// </summary>
    public readonly Color Glow;

    public Finish(string name, Pattern pattern, Color color, float tile, float metallic, float smoothness, Color glow = default)
    {
        Name = name;
        Pattern = pattern;
        Color = color;
        Tile = tile;
        Metallic = metallic;
        Smoothness = smoothness;
        Glow = glow;
    }
}

internal static class Paints
{
    // 0 keeps the body material the vehicle came with.
    public const int Factory = 0;

    // Every finish, in the order they turn up on the run. Factory is first, the classics from there,
    // and the stranger things at the back of the book.
    public static readonly Finish[] All =
    {
        new Finish("Factory", Pattern.Solid, Color.white, 1f, 0f, 0f),

        new Finish("Cherry Red", Pattern.Solid, new Color(0.78f, 0.04f, 0.07f), 1f, 0.25f, 0.8f),
        new Finish("Ocean Blue", Pattern.Solid, new Color(0.05f, 0.32f, 0.82f), 1f, 0.25f, 0.8f),
        new Finish("Bubblegum Pink", Pattern.Solid, new Color(1f, 0.45f, 0.72f), 1f, 0.15f, 0.75f),
        new Finish("Midnight Black", Pattern.Solid, new Color(0.04f, 0.04f, 0.05f), 1f, 0.5f, 0.9f),
        new Finish("Solid Gold", Pattern.Solid, new Color(1f, 0.77f, 0.3f), 1f, 1f, 0.85f),

        new Finish("Hot Rod Flames", Pattern.Flames, Color.white, 1.6f, 0.2f, 0.8f),
        new Finish("Woodland Camo", Pattern.Camo, Color.white, 2.5f, 0f, 0.25f),
        new Finish("Zebra", Pattern.Zebra, Color.white, 2f, 0f, 0.4f),
        new Finish("Ladybug", Pattern.Ladybug, Color.white, 1.2f, 0.1f, 0.85f),
        new Finish("Hazard Stripes", Pattern.Hazard, Color.white, 1f, 0f, 0.45f),
        new Finish("Checkered Flag", Pattern.Checker, Color.white, 1.2f, 0f, 0.6f),
        new Finish("Rainbow", Pattern.Rainbow, Color.white, 4f, 0.1f, 0.75f),
        new Finish("Galaxy", Pattern.Galaxy, Color.white, 3f, 0.3f, 0.85f),
        new Finish("Leopard", Pattern.Leopard, Color.white, 1.5f, 0f, 0.35f),
        new Finish("Cow", Pattern.Cow, Color.white, 2.5f, 0f, 0.3f),
        new Finish("Radioactive", Pattern.Radioactive, Color.white, 2f, 0f, 0.6f, new Color(0.35f, 1f, 0.2f) * 0.55f),
        new Finish("Rust Bucket", Pattern.Rust, Color.white, 2f, 0.3f, 0.12f),
        new Finish("Love Hearts", Pattern.Hearts, Color.white, 1f, 0.1f, 0.75f),
    };

    public static int Count => All.Length;
    private const int TextureSize = 256;

    private static Material template;
    private static Material burnt;
    private static readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Color32[]> pixels = new Dictionary<int, Color32[]>();

    /// <summary>
    /// Maps any invalid index, negative or too large, to Factory rather than throwing.
    /// </summary>
    public static int Clamp(int index) => index < 0 || index >= All.Length ? Factory : index;

    /// <summary>
    /// The double modulo keeps negative steps in range, e.g. (0 - 1) % 19 is -1, plus 19 is 18, and
    /// 18 % 19 is 18.
    /// </summary>
    public static int Next(int index, int direction) => ((index + direction) % All.Length + All.Length) % All.Length;

    public static string NameOf(int index) => All[Clamp(index)].Name;

    // The template material every painted finish is copied from.
    public static void Init(Material paintTemplate)
    {
        template = paintTemplate;
    }

    // Puts a finish on one body slot. Factory goes back to the original material that was passed in.
    public static void Apply(Renderer renderer, int slot, Material original, int index)
    {
        if (renderer == null || slot < 0)
        {
            return;
        }
        // The sharedMaterials getter hands back a copy of the array, so the edited array must be
        // assigned back for the change to show.
        Material[] materialsNow = renderer.sharedMaterials;
        if (slot >= materialsNow.Length)
        {
            return;
        }
        Material wanted = index == Factory ? original : GetMaterial(index);
        // Skipping an identical material avoids reassigning the array when nothing changes.
        if (wanted == null || materialsNow[slot] == wanted)
        {
            return;
        }
        materialsNow[slot] = wanted;
        renderer.sharedMaterials = materialsNow;
    }

    // The material for a finish, built once and shared by everything wearing it. Null for Factory and
    // whenever the template could not be read, and the caller then keeps whatever it already had.
    public static Material GetMaterial(int index)
    {
        index = Clamp(index);
        if (index == Factory || template == null)
        {
            return null;
        }
        // The null check also catches a material Unity has already destroyed, which is then
        // rebuilt.
        if (materials.TryGetValue(index, out Material cached) && cached != null)
        {
            return cached;
        }

        Finish finish = All[index];
        Material material = new Material(template)
        {
            name = "LethalBikesAndCartsPaint_" + finish.Name,
        };
        if (finish.Pattern == Pattern.Solid)
        {
            material.SetColor("_BaseColor", finish.Color);
        }
        else
        {
            // Pattern finishes keep a white tint so the texture colours show as they were
            // generated.
            material.SetColor("_BaseColor", Color.white);
            material.SetTexture("_BaseColorMap", MakeTexture(index));
            // Scaling by 1 / Tile makes the material repeat the texture in the same way that
            // Sample reads it.
            material.SetTextureScale("_BaseColorMap", Vector2.one / finish.Tile);
        }
        material.SetFloat("_Metallic", finish.Metallic);
        material.SetFloat("_Smoothness", finish.Smoothness);
        // Emission is switched on only when the glow has some colour, which of the finishes in All
        // is only Radioactive.
        if (finish.Glow.maxColorComponent > 0f)
        {
            material.SetColor("_EmissiveColor", finish.Glow);
            material.SetFloat("_AlbedoAffectEmissive", 1f);
            material.SetFloat("_EmissiveExposureWeight", 0f);
        }
        materials[index] = material;
        return material;
    }

    // One charcoal body used by every wreck, so a burnt vehicle reads the same whatever it used to wear.
    public static Material Burnt()
    {
        // Built once, on first use, and then shared by every wreck.
        if (burnt != null)
        {
            return burnt;
        }
        if (template == null)
        {
            // Without a template there is nothing to copy, so Scorch then does nothing.
            return null;
        }
        burnt = new Material(template)
        {
            name = "LethalBikesAndCartsBurnt",
        };
        burnt.SetColor("_BaseColor", new Color(0.055f, 0.05f, 0.045f));
        burnt.SetFloat("_Metallic", 0f);
        burnt.SetFloat("_Smoothness", 0.12f);
        return burnt;
    }

    // What a fire does to the skin: every material slot on the renderer is blackened.
    public static void Scorch(Renderer renderer)
    {
        Material material = Burnt();
        if (renderer == null || material == null)
        {
            return;
        }
        Material[] materialsNow = renderer.sharedMaterials;
        for (int slot = 0; slot < materialsNow.Length; slot++)
        {
            // Every slot gets the same material, so any paint slot is overwritten as well.
            materialsNow[slot] = material;
        }
        renderer.sharedMaterials = materialsNow;
    }

    // The colour a finish lands at a texcoord, for scattering chips over the body. Flat finishes are
    // the same colour everywhere and cost nothing to answer.
    public static Color Sample(int index, Vector2 uv)
    {
        Finish finish = All[Clamp(index)];
        if (finish.Pattern == Pattern.Solid)
        {
            return finish.Color;
        }
        // Reads the cached pixel array rather than the texture, which MakeTexture marks as no
        // longer readable.
        Color32[] cached = GetPixels(index);
        float u = uv.x / finish.Tile;
        float v = uv.y / finish.Tile;
        // Worked case with Tile 2: uv.x 3.1 gives u 1.55, fraction 0.55, so x = floor(0.55 * 256)
        // = 140. The modulo catches a fraction that rounds up to exactly 256.
        int x = Mathf.FloorToInt((u - Mathf.Floor(u)) * TextureSize) % TextureSize;
        int y = Mathf.FloorToInt((v - Mathf.Floor(v)) * TextureSize) % TextureSize;
        // Row-major layout, matching how GetPixels filled the array and how SetPixels32 uploads
        // it.
        return cached[y * TextureSize + x];
    }

    // Average colour of a finish, used for its segment of the select lever.
    public static Color Swatch(int index)
    {
        Finish finish = All[Clamp(index)];
        if (finish.Pattern == Pattern.Solid)
        {
            return finish.Color;
        }
        Color32[] cached = GetPixels(index);
        float r = 0f;
        float g = 0f;
        float b = 0f;
        // Reads every seventh pixel to keep the loop cheap.
        for (int i = 0; i < cached.Length; i += 7)
        {
            r += cached[i].r;
            g += cached[i].g;
            b += cached[i].b;
        }
        // Divides by the number of samples times 255. With 65536 pixels, indices 0, 7, ... 65534
        // give ceil(65536 / 7) = 9363 samples.
        float scale = Mathf.Ceil(cached.Length / 7f) * 255f;
        return new Color(r / scale, g / scale, b / scale);
    }

    private static Texture2D MakeTexture(int index)
    {
        // Mipmaps and Repeat wrapping let the pattern tile smoothly when it is viewed at a
        // distance.
        Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: true, linear: false)
        {
            name = "LethalBikesAndCartsPattern_" + All[index].Name,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            anisoLevel = 4,
        };
        texture.SetPixels32(GetPixels(index));
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }

    // Pattern pixels are generated once per finish and cached.
    private static Color32[] GetPixels(int index)
    {
        // Callers clamp the index before it reaches here; Sample and Swatch return early for
        // Factory, which is Solid.
        if (pixels.TryGetValue(index, out Color32[] cached))
        {
            return cached;
        }
        Pattern pattern = All[index].Pattern;
        Color32[] result = new Color32[TextureSize * TextureSize];
        for (int y = 0; y < TextureSize; y++)
        {
            // Each pixel is sampled at its centre, so u and v run from 0.5/256 to 255.5/256 and
            // never reach the 1.0 seam.
            float v = (y + 0.5f) / TextureSize;
            for (int x = 0; x < TextureSize; x++)
            {
                float u = (x + 0.5f) / TextureSize;
                result[y * TextureSize + x] = PatternColor(pattern, u, v);
            }
        }
        pixels[index] = result;
        return result;
    }

    private static Color PatternColor(Pattern pattern, float u, float v)
    {
        switch (pattern)
        {
            case Pattern.Flames:
                return Flames(u, v);
            case Pattern.Camo:
                return Camo(u, v);
            case Pattern.Zebra:
                return Zebra(u, v);
            case Pattern.Ladybug:
                return Ladybug(u, v);
            case Pattern.Hazard:
                // Diagonal stripes, four per repeat. Because (u + v) * 4 shifts by a whole number
                // across each edge, the stripes line up at the seams.
                return Frac((u + v) * 4f) < 0.5f
                    ? new Color(1f, 0.78f, 0.05f)
                    : new Color(0.07f, 0.07f, 0.07f);
            case Pattern.Checker:
                // A 6 by 6 grid of squares. Six is even, so the colours still alternate across the
                // wrap.
                return ((Mathf.FloorToInt(u * 6f) + Mathf.FloorToInt(v * 6f)) & 1) == 0
                    ? new Color(0.95f, 0.95f, 0.95f)
                    : new Color(0.05f, 0.05f, 0.05f);
            case Pattern.Rainbow:
                // Hue runs diagonally and wraps by Frac, so the rainbow continues across the
                // edges.
                return Color.HSVToRGB(Frac(u + v), 0.78f, 1f);
            case Pattern.Galaxy:
                return Galaxy(u, v);
            case Pattern.Leopard:
                return Leopard(u, v);
            case Pattern.Cow:
                // Thresholding a single noise field at 0.58 leaves dark blotches on a cream
                // ground.
                return Fbm(u, v, 5, 3, 99) > 0.58f ? new Color(0.07f, 0.06f, 0.06f) : new Color(0.95f, 0.94f, 0.9f);
            case Pattern.Radioactive:
                return Radioactive(u, v);
            case Pattern.Rust:
                return Rust(u, v);
            case Pattern.Hearts:
                return Hearts(u, v);
            default:
                return Color.white;
        }
    }

    private static Color Flames(float u, float v)
    {
        // Flickering tongues that rise from the bottom at five different heights and lean apart.
        float phase = u + 0.045f * Mathf.Sin((v * 2f + u) * Mathf.PI * 2f) + 0.02f * Mathf.Sin(v * 5f * Mathf.PI * 2f);
        float lane = phase * 5f;
        // Splits the width into five lanes; the double modulo keeps column in 0 to 4 even when
        // lane is negative.
        int column = (Mathf.FloorToInt(lane) % 5 + 5) % 5;
        float k = lane - Mathf.Floor(lane);
        // Triangle peak, 1 at the middle of the lane and 0 at its edges, sharpened by the power of
        // 1.6.
        float tongue = Mathf.Pow(1f - Mathf.Abs(2f * k - 1f), 1.6f);
        // Flame height runs from 0.14 at the lane edges up to 0.86 at the peak, scaled per column
        // by a hashed factor between 0.7 and 1.0; a peak with factor 1 reaches 0.86.
        float top = 0.14f + 0.72f * tongue * (0.7f + 0.3f * Hash(column, 0, 7));

        if (v >= top)
        {
            return new Color(0.04f, 0.04f, 0.05f);
        }
        // A thin dark-red band just under the flame edge acts as an outline.
        if (top - v < 0.018f)
        {
            return new Color(0.45f, 0.03f, 0.01f);
        }
        // The colour bands follow height relative to the local top, so short and tall tongues get
        // the same yellow, orange and red layering.
        float height = v / top;
        if (height < 0.30f)
        {
            return new Color(1f, 0.9f, 0.3f);
        }
        if (height < 0.64f)
        {
            return new Color(1f, 0.52f, 0.07f);
        }
        return new Color(0.88f, 0.1f, 0.03f);
    }

    private static Color Camo(float u, float v)
    {
        float shade = Fbm(u, v, 4, 3, 11);
        float patch = Fbm(u, v, 4, 3, 57);
        // The two fields use different seeds: extremes of patch give the dark and brown blotches,
        // and shade splits the middle range into three greens.
        if (patch > 0.62f)
        {
            return new Color(0.09f, 0.09f, 0.07f);
        }
        if (patch < 0.37f)
        {
            return new Color(0.38f, 0.27f, 0.15f);
        }
        if (shade < 0.46f)
        {
            return new Color(0.22f, 0.29f, 0.14f);
        }
        if (shade < 0.56f)
        {
            return new Color(0.40f, 0.42f, 0.22f);
        }
        return new Color(0.56f, 0.52f, 0.34f);
    }

    private static Color Zebra(float u, float v)
    {
        // Stripes run across the body and follow a soft noise so they never read as a ruler.
        float warp = 0.25f * Mathf.Sin(v * Mathf.PI * 4f) + 0.9f * Fbm(u, v, 3, 3, 5);
        float wave = Mathf.Sin((u * 5f + warp) * Mathf.PI * 2f);
        // The threshold of 0.15 makes the black stripes a little narrower than the white ones.
        return wave > 0.15f ? new Color(0.06f, 0.06f, 0.06f) : new Color(0.95f, 0.95f, 0.93f);
    }

    private static Color Ladybug(float u, float v)
    {
        (float dist, float fill) = NearestSpot(u, v, 4, 0.6f, 3);
        // Spot radius grows from 0.065 to 0.105 UV with each spot's own fill value.
        return dist < 0.065f + 0.04f * fill
            ? new Color(0.05f, 0.04f, 0.04f)
            : new Color(0.86f, 0.07f, 0.05f);
    }

    private static Color Galaxy(float u, float v)
    {
        float swirl = Fbm(u, v, 3, 4, 21);
        float nebula = Fbm(u, v, 5, 3, 77);
        Color result = Color.Lerp(new Color(0.03f, 0.02f, 0.1f), new Color(0.36f, 0.08f, 0.46f), SmoothStep(0.45f, 0.75f, swirl));
        result = Color.Lerp(result, new Color(0.08f, 0.26f, 0.62f), SmoothStep(0.5f, 0.8f, nebula) * 0.7f);
        result = Color.Lerp(result, new Color(0.9f, 0.35f, 0.75f), SmoothStep(0.7f, 0.85f, swirl) * 0.5f);
        // A fixed 128 by 128 grid of hashed cells; only the rare cells whose hash is above 0.986
        // get a pale speck.
        if (Hash(Mathf.FloorToInt(u * 128f) % 128, Mathf.FloorToInt(v * 128f) % 128, 3) > 0.986f)
        {
            result = Color.Lerp(result, Color.white, 0.85f);
        }
        // One bright star planted in each cell.
        float star = NearestSpot(u, v, 6, 0.9f, 41).dist;
        if (star < 0.008f)
        {
            result = Color.white;
        }
        return result;
    }

    private static Color Leopard(float u, float v)
    {
        (float dist, float fill) = NearestSpot(u, v, 5, 0.8f, 13);
        // Noise between 0.8 and 1.2 roughens the spot outline.
        dist *= 0.8f + 0.4f * Noise(u, v, 16, 8);
        float radius = 0.06f + 0.03f * fill;
        // Inner tan core within 55 percent of the radius, a dark ring out to the radius, then the
        // coat colour.
        if (dist < radius * 0.55f)
        {
            return new Color(0.70f, 0.42f, 0.16f);
        }
        if (dist < radius)
        {
            return new Color(0.15f, 0.09f, 0.04f);
        }
        return new Color(0.87f, 0.63f, 0.30f);
    }

    private static Color Radioactive(float u, float v)
    {
        float field = Fbm(u, v, 4, 4, 31);
        if (field > 0.60f)
        {
            return new Color(0.08f, 0.35f, 0.05f);
        }
        if (field > 0.55f)
        {
            return new Color(0.20f, 0.60f, 0.08f);
        }
        return new Color(0.40f, 0.95f, 0.16f);
    }

    private static Color Rust(float u, float v)
    {
        float field = Fbm(u, v, 4, 4, 13);
        float patina = Fbm(u, v, 8, 3, 5);
        // Green patina is tested first, so it covers both pits and ordinary rust.
        if (patina > 0.66f)
        {
            return new Color(0.42f, 0.50f, 0.46f);
        }
        if (field < 0.36f)
        {
            return new Color(0.2f, 0.1f, 0.05f);
        }
        // Outside the pits, the colour blends from dark to bright rust as field rises from 0.4 to
        // 0.65.
        return Color.Lerp(new Color(0.42f, 0.18f, 0.07f), new Color(0.70f, 0.34f, 0.12f), SmoothStep(0.4f, 0.65f, field));
    }

    private static Color Hearts(float u, float v)
    {
        // Each row is offset by half a column so the hearts nest into a tiled wall.
        float rowF = v * 4f;
        int row = Mathf.FloorToInt(rowF);
        // With four rows, an even count, the half-column shift on odd rows also lines up across
        // the top and bottom seam.
        float column = u * 4f + ((row & 1) == 0 ? 0f : 0.5f);
        // Maps each cell to about -1.3 to 1.3; the 0.25 added to cy nudges the heart towards the
        // middle of the cell.
        float cx = (column - Mathf.Floor(column) - 0.5f) * 2.6f;
        float cy = (rowF - Mathf.Floor(rowF) - 0.5f) * 2.6f + 0.25f;
        float x = cx * cx + cy * cy - 1f;
        // Classic implicit heart curve, (x² + y² - 1)³ - x²y³ < 0, tested inside each cell.
        bool filled = x * x * x - cx * cx * cy * cy * cy < 0f;
        return filled ? new Color(0.88f, 0.10f, 0.25f) : new Color(1f, 0.64f, 0.80f);
    }

    private static float Frac(float x) => x - Mathf.Floor(x);

    private static float SmoothStep(float from, float to, float x)
    {
        // Cubic ease from 0 to 1 between the two edges, clamped outside them.
        float t = Mathf.Clamp01((x - from) / (to - from));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Always non-negative, e.g. Mod(-1, 4) is 3, which lets lattice indices wrap.
    /// </summary>
    private static int Mod(int a, int m) => ((a % m) + m) % m;

    private static float Hash(int x, int y, int seed)
    {
        // Integer multiplication here is allowed to wrap; only the mixed bits matter.
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 144665 + 1013904223);
        h = (h ^ (h >> 13)) * 1274126177u;
        h = h ^ (h >> 16);
        // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
        return (h & 0xFFFFFF) / (float)0x1000000;
    }

    // Tiling value noise. Lattice points wrap at the period, so every octave meets itself at the seam.
    private static float Noise(float u, float v, int period, int seed)
    {
        float x = u * period;
        float y = v * period;
        int x0 = Mathf.FloorToInt(x);
        int y0 = Mathf.FloorToInt(y);
        float fx = x - x0;
        float fy = y - y0;
        // A smoothstep fade of the fractions hides the grid lines of plain bilinear interpolation.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float c00 = Hash(Mod(x0, period), Mod(y0, period), seed);
        // Wrapping here makes the corners meet at the seam: with period 4, u 0.99 uses corner x 4,
        // which wraps to 0, the same corner u 0 uses.
        float c10 = Hash(Mod(x0 + 1, period), Mod(y0, period), seed);
        float c01 = Hash(Mod(x0, period), Mod(y0 + 1, period), seed);
        float c11 = Hash(Mod(x0 + 1, period), Mod(y0 + 1, period), seed);
        return Mathf.Lerp(Mathf.Lerp(c00, c10, fx), Mathf.Lerp(c01, c11, fx), fy);
    }

    private static float Fbm(float u, float v, int period, int octaves, int seed)
    {
        float sum = 0f;
        float weight = 0.5f;
        float total = 0f;
        for (int i = 0; i < octaves; i++)
        {
            // Each octave doubles the period and halves the weight. Every period stays a whole
            // number, so tiling holds; for example 4, 8 and 16.
            sum += weight * Noise(u, v, period << i, seed + i * 31);
            total += weight;
            weight *= 0.5f;
        }
        // Dividing by the total weight keeps the result in [0, 1], e.g. 0.875 for three octaves.
        return sum / total;
    }

    // Distance to the spot sitting in the nearest cell of a jittered grid, and that spot's own value
    // in [0,1], for blobby patterns that should feel irregular rather than laid out like tiles.
    private static (float dist, float fill) NearestSpot(float u, float v, int cells, float jitter, int seed)
    {
        float x = u * cells;
        float y = v * cells;
        int cx = Mathf.FloorToInt(x);
        int cy = Mathf.FloorToInt(y);
        float best = float.MaxValue;
        float fill = 0f;
        // The 3 by 3 neighbourhood finds the nearest spot even when jitter pushes it off the
        // centre of its cell.
        for (int oy = -1; oy <= 1; oy++)
        {
            for (int ox = -1; ox <= 1; ox++)
            {
                int gx = cx + ox;
                int gy = cy + oy;
                int wx = Mod(gx, cells);
                int wy = Mod(gy, cells);
                // Hashing the wrapped cell gives a cell across the seam the same spot as its twin
                // on the other side, while gx keeps the position continuous.
                float px = gx + 0.5f + (Hash(wx, wy, seed) - 0.5f) * jitter;
                float py = gy + 0.5f + (Hash(wx, wy, seed + 1) - 0.5f) * jitter;
                // Dividing by cells converts the distance from grid cells to UV units.
                float d = Mathf.Sqrt((x - px) * (x - px) + (y - py) * (y - py)) / cells;
                if (d < best)
                {
                    best = d;
                    fill = Hash(wx, wy, seed + 2);
                }
            }
        }
        return (best, fill);
    }
}
