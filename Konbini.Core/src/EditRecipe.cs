/*
 * Holds a photo's edit settings as an immutable record, with defaults that turn on the look,
 * halation, grain and camera, lens and exposure text. Validate rejects an unsupported version,
 * undefined enum values, an unknown look and non-finite numbers. It then returns a copy with each
 * slider clamped to its range and the nested HSL, tone-curve and crop settings validated. Before
 * returns a copy with the look switched off and the tone and color adjustments zeroed, while
 * geometry and framing are kept.
 */
namespace Konbini.Core;

public sealed record EditRecipe
{
    public int Version { get; init; } = 1; public bool UseLook { get; init; } = true; public string LookId { get; init; } = "the-usual-native-v3";
    public float LookAmount { get; init; } = 100; public float Halation { get; init; } = 100; public float Grain { get; init; } = 100; public float ChromaticAberration { get; init; }
    public HslSettings Hsl { get; init; } = new(); public bool AsShot { get; init; } = true; public float Temperature { get; init; } = 5500; public float Tint { get; init; }
    public float Exposure { get; init; } public float Contrast { get; init; } public float Highlights { get; init; } public float Shadows { get; init; } public float Whites { get; init; } public float Blacks { get; init; }
    public ToneCurveSettings? ToneCurve { get; init; } public float Sharpness { get; init; } public float Dehaze { get; init; } public float Vignette { get; init; }
    public int Rotation { get; init; } public float Straighten { get; init; } public float Horizontal { get; init; } public float Vertical { get; init; }
    public bool ConstrainAlignment { get; init; } = true; public CropRegion Crop { get; init; } = new(0, 0, 1, 1);
    public FrameMode Frame { get; init; } = FrameMode.Frame; public MatteStyle Matte { get; init; }
    public bool ManufacturerLogo { get; init; }
    public LogoCorner LogoCorner { get; init; } public bool CameraText { get; init; } = true; public bool LensText { get; init; } = true; public bool ExposureText { get; init; } = true;
    public int Seed { get; init; } = 1234;

    /// <summary>
    /// Throws InvalidDataException at the first failed check, and nothing is clamped until every
    /// check passes. The instance itself is never changed, because `with` builds a new record.
    /// </summary>
    public EditRecipe Validate()
    {
        if (Version != 1) throw new InvalidDataException("unsupported edit recipe version");
        if (!Enum.IsDefined(Frame)) throw new InvalidDataException("unsupported frame mode");
        if (!Enum.IsDefined(Matte) || !Enum.IsDefined(LogoCorner)) throw new InvalidDataException("unsupported frame style or corner");
        if (!LookCatalog.Contains(LookId)) throw new InvalidDataException($"unsupported look: {LookId}");
        // The finite check comes before clamping because Math.Clamp returns NaN unchanged, so a
        // NaN would otherwise pass into the result. Rotation is an int and needs no such check.
        foreach (float value in new[] { LookAmount, Halation, Grain, ChromaticAberration, Temperature, Tint, Exposure, Contrast, Highlights, Shadows, Whites, Blacks, Sharpness, Dehaze, Vignette, Straighten, Horizontal, Vertical })
            if (!float.IsFinite(value)) throw new InvalidDataException("invalid non-finite edit value");
        // The validated curve is used only for the four tone sliders below. When a curve is set,
        // those values come from it rather than from this recipe's own Highlights, Shadows, Whites
        // and Blacks.
        var curve = ToneCurve?.Validate();
        // Rotation is reduced to quarter turns 0 to 3, even when it is negative: -1 gives ((-1 %
        // 4) + 4) % 4 = 3, and 6 gives 2. A null Hsl makes building the copy throw.
        return this with
        {
            LookAmount = Math.Clamp(LookAmount, 0, 200),
            Halation = Math.Clamp(Halation, 0, 200),
            Grain = Math.Clamp(Grain, 0, 200),
            ChromaticAberration = Math.Clamp(ChromaticAberration, 0, 100),
            Hsl = Hsl?.Validate() ?? throw new InvalidDataException("missing HSL settings"),
            Temperature = Math.Clamp(Temperature, 2000, 12000),
            Tint = Math.Clamp(Tint, -100, 100),
            Exposure = Math.Clamp(Exposure, -5, 5),
            Highlights = curve?.Slider(ToneRegion.Highlights) ?? Math.Clamp(Highlights, -100, 100),
            Shadows = curve?.Slider(ToneRegion.Shadows) ?? Math.Clamp(Shadows, -100, 100),
            Whites = curve?.Slider(ToneRegion.Whites) ?? Math.Clamp(Whites, -100, 100),
            Blacks = curve?.Slider(ToneRegion.Blacks) ?? Math.Clamp(Blacks, -100, 100),
            Contrast = Math.Clamp(Contrast, -100, 100),
            Sharpness = Math.Clamp(Sharpness, 0, 100),
            Dehaze = Math.Clamp(Dehaze, -100, 100),
            Vignette = Math.Clamp(Vignette, -100, 100),
            Straighten = Math.Clamp(Straighten, -45, 45),
            Horizontal = Math.Clamp(Horizontal, -100, 100),
            Vertical = Math.Clamp(Vertical, -100, 100),
            Rotation = ((Rotation % 4) + 4) % 4,
            Crop = Crop.Validate()
        };
    }

    /// <summary>
    /// Temperature, Halation, Grain, LookId, Rotation, Straighten, Horizontal, Vertical, Crop and
    /// the frame fields carry over unchanged. An existing tone curve is replaced by a default one,
    /// and a missing curve stays null.
    /// </summary>
    public EditRecipe Before() => this with
    {
        UseLook = false,
        AsShot = true,
        Tint = 0,
        Hsl = new(),
        ChromaticAberration = 0,
        Exposure = 0,
        Contrast = 0,
        Highlights = 0,
        Shadows = 0,
        Whites = 0,
        Blacks = 0,
        ToneCurve = ToneCurve is null ? null : new(),
        Sharpness = 0,
        Dehaze = 0,
        Vignette = 0
    };
}
