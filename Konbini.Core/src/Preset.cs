/*
 * Stores user presets as one JSON document under a root directory, and copies a preset's selected
 * groups of edit settings onto another recipe. UserPreset.Capture validates the input, then
 * applies the preset to a fresh EditRecipe so that only the groups chosen in Parts are kept.
 * PresetStore reads presets.json, and Create, Update and Delete all write through Mutate. Mutate
 * holds an exclusive lock file, reloads the file, applies the change, validates the result and
 * replaces the file through a temp file. Update and Delete can compare the stored preset against
 * an expected copy, so an edit made in another window is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Konbini.Core
{
    public sealed record UserPreset
    {
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public string Name { get; init; } = "";
        public PresetParts Parts { get; init; } = PresetParts.Default;
        public EditRecipe Recipe { get; init; } = new();

        public override string ToString() => Name;

        public UserPreset Validate()
        {
            // The id must be 32 hex digits with no hyphens, which is the "N" format new ids are
            // generated in.
            if (!Guid.TryParseExact(Id, "N", out _)) throw new InvalidDataException("invalid preset id");
            string name = Name?.Trim() ?? "";
            // The name is trimmed before the length check, so "  a  " passes and is stored as "a".
            // A control character anywhere in the name is rejected.
            if (name.Length is < 1 or > 64 || name.Any(char.IsControl))
                throw new InvalidDataException("enter a preset name of 1 to 64 characters");
            // Parts must be nonzero and use only the low 8 bits, so a value of 0x100 is rejected.
            if (Parts == 0 || ((int)Parts & ~0xff) != 0)
                throw new InvalidDataException("select at least one preset setting");
            // Returns a copy with the trimmed name and the validated recipe, and leaves this
            // record unchanged.
            return this with
            {
                Name = name,
                Recipe = Recipe?.Validate() ?? throw new InvalidDataException("missing preset recipe"),
            };
        }

        public static UserPreset Capture(
            string name, PresetParts parts, EditRecipe recipe, string? id = null)
        {
            var preset = new UserPreset { Name = name, Parts = parts, Recipe = recipe, Id = id ?? Guid.NewGuid().ToString("N") }.Validate();
            // Applying to a new EditRecipe resets every group not selected in Parts to the values
            // of a fresh EditRecipe. The stored recipe then carries only the selected settings.
            return preset with { Recipe = preset.Apply(new EditRecipe()) };
        }

        public EditRecipe Apply(EditRecipe target)
        {
            // Both recipes are validated first. Any group whose flag is absent keeps the target's
            // values.
            var s = Validate().Recipe;
            var r = target.Validate();
            if (Parts.HasFlag(PresetParts.Look))
                r = r with
                {
                    UseLook = s.UseLook,
                    LookId = s.LookId,
                    LookAmount = s.LookAmount,
                    Halation = s.Halation,
                    Grain = s.Grain,
                    ChromaticAberration = s.ChromaticAberration,
                    Seed = s.Seed,
                };

            if (Parts.HasFlag(PresetParts.Light))
                r = r with
                {
                    Exposure = s.Exposure,
                    Contrast = s.Contrast,
                    Highlights = s.Highlights,
                    Shadows = s.Shadows,
                    Whites = s.Whites,
                    Blacks = s.Blacks,
                    ToneCurve = s.ToneCurve,
                    Dehaze = s.Dehaze,
                };

            if (Parts.HasFlag(PresetParts.Color)) r = r with { Hsl = s.Hsl };
            if (Parts.HasFlag(PresetParts.Detail)) r = r with { Sharpness = s.Sharpness };
            if (Parts.HasFlag(PresetParts.Effects)) r = r with { Vignette = s.Vignette };

            if (Parts.HasFlag(PresetParts.WhiteBalance))
                r = r with { AsShot = s.AsShot, Temperature = s.Temperature, Tint = s.Tint };

            if (Parts.HasFlag(PresetParts.Alignment))
                r = r with
                {
                    Rotation = s.Rotation,
                    Straighten = s.Straighten,
                    Horizontal = s.Horizontal,
                    Vertical = s.Vertical,
                    ConstrainAlignment = s.ConstrainAlignment,
                    Crop = s.Crop,
                };

            if (Parts.HasFlag(PresetParts.Frame))
                r = r with
                {
                    Frame = s.Frame,
                    Matte = s.Matte,
                    ManufacturerLogo = s.ManufacturerLogo,
                    LogoCorner = s.LogoCorner,
                    CameraText = s.CameraText,
                    LensText = s.LensText,
                    ExposureText = s.ExposureText,
                };

            // The merged recipe mixes groups from two sources, so it is validated again before it
            // is returned.
            return r.Validate();
        }
    }

    public sealed record PresetDocument
    {
        public int Version { get; init; } = 1;
        public List<UserPreset> Presets { get; init; } = [];

        public PresetDocument Validate()
        {
            // Only version 1 with a non-null list of at most 4096 presets is accepted.
            if (Version != 1 || Presets is null || Presets.Count > 4096)
                throw new InvalidDataException("unsupported preset library");
            var presets = Presets.Select(p => p?.Validate() ?? throw new InvalidDataException("missing preset")).ToList();
            // Ids and names are both compared ignoring case. A duplicate id raises the same
            // message as a duplicate name.
            if (presets.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != presets.Count
                || presets.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != presets.Count)
                throw new InvalidDataException("preset names must be unique");
            // The returned document holds the validated copies, with trimmed names and validated
            // recipes.
            return this with { Presets = presets };
        }
    }

    public static class PresetStore
    {
        /// <summary>
        /// The same options are used for reading and writing, and writes are indented.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public static PresetDocument Load(string root)
        {
            string file = Path.Combine(root, "presets.json");
            // A missing file yields an empty version-1 document rather than an error.
            if (!File.Exists(file)) return new();
            // 32L << 20 is 33,554,432 bytes. The size is checked before the file is read.
            if (new FileInfo(file).Length > 32L << 20) throw new InvalidDataException("preset library is too large");
            return (JsonSerializer.Deserialize<PresetDocument>(File.ReadAllText(file), Options)
                ?? throw new InvalidDataException("empty preset library")).Validate();
        }

        public static UserPreset Create(string root, string name, PresetParts parts, EditRecipe recipe)
        {
            var preset = UserPreset.Capture(name, parts, recipe);
            // If the new name matches an existing one, ignoring case, Validate inside Mutate
            // throws and nothing is written.
            Mutate(root, doc => doc with { Presets = [.. doc.Presets, preset] });
            return preset;
        }

        public static UserPreset Update(
            string root,
            string id,
            string name,
            PresetParts parts,
            EditRecipe recipe,
            UserPreset? expected = null)
        {
            // Passing the existing id keeps the preset's identity instead of generating a new one.
            var preset = UserPreset.Capture(name, parts, recipe, id);
            Mutate(root, doc =>
            {
                // The lookup compares ids with ordinal ==, while the uniqueness check ignores
                // case.
                RequireCurrent(doc.Presets.FirstOrDefault(p => p.Id == id)
                    ?? throw new InvalidDataException("preset no longer exists; save a new preset"), expected);
                return doc with
                {
                    Presets = [.. doc.Presets.Select(p => p.Id == id ? preset : p)],
                };
            });
            return preset;
        }

        public static void Delete(string root, string id, UserPreset? expected = null) =>
            Mutate(root, doc =>
            {
                RequireCurrent(doc.Presets.FirstOrDefault(p => p.Id == id)
                    ?? throw new InvalidDataException("preset no longer exists"), expected);
                return doc with { Presets = [.. doc.Presets.Where(p => p.Id != id)] };
            });

        private static void RequireCurrent(UserPreset current, UserPreset? expected)
        {
            // Expected is validated first so its name is trimmed the same way the stored copy was.
            // Record equality then compares every property value.
            if (expected is not null && current != expected.Validate())
            {
                throw new InvalidDataException(
                    "preset changed in another window; reopen it before saving or deleting");
            }
        }

        private static void Mutate(
            string root,
            Func<PresetDocument, PresetDocument> update)
        {
            // The lock file is opened with FileShare.None. A second Mutate that runs while this
            // handle is held fails to open it. The lock is released when the stream is disposed at
            // the end of the method.
            Directory.CreateDirectory(root);
            using var _ = new FileStream(
                Path.Combine(root, ".presets.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // Loading happens under the lock, so the update sees the latest saved file.
            var next = update(Load(root)).Validate();
            string file = Path.Combine(root, "presets.json");
            // A unique temp name sits next to the target, so concurrent writers never share a temp
            // file.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(next, Options));
                // Move with overwrite replaces presets.json in one step. The finally block removes
                // the temp file if the write or the move failed.
                File.Move(temp, file, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
