/*
 * Runs an editing session driven by JSON commands. Each command carries an id and an op, and each
 * reply is one JSON line on standard output under the same id. Synchronous ops change the
 * in-memory SessionDocument inside Accept, save it, and answer with the full State snapshot. Scan,
 * pick, render, autoBalance, thumbnail, export and import go to Start instead. Start runs them on
 * the thread pool, registers a cancellation source under the request id for a later cancel
 * command, and writes progress and then one result or error. Renders share one decoded image
 * behind a single-slot gate, and the transfer flag keeps open, export and import from starting
 * during a running transfer.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Konbini.Core;
using Konbini.IosHost;
using SkiaSharp;

internal sealed class EditorHost
{
    /// <summary>
    /// Folder holding session.json, presets, the look subfolder with legacy assets, and the preview
    /// cache.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Render previews are written here as the request id plus .png.
    /// </summary>
    private readonly string cache;
    private readonly PhotoReader reader = new();
    /// <summary>
    /// Single slot, so render, pick and autoBalance run one at a time, and decoded and decodedPath
    /// are only read or replaced while it is held.
    /// </summary>
    private readonly SemaphoreSlim renderGate = new(1);
    /// <summary>
    /// Lets at most two thumbnails decode at once.
    /// </summary>
    private readonly SemaphoreSlim thumbnailGate = new(2);
    /// <summary>
    /// Keyed by request id: Start adds an entry, its finally removes and disposes it, and cancel
    /// and Stop look entries up.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> jobs = new();
    private readonly object outputGate = new();
    private SessionDocument session = new();
    /// <summary>
    /// Set only after the legacy preset and profile load and compile; null means the legacy look is
    /// unavailable to rendering, export and preset checks.
    /// </summary>
    private UsualLook? legacy;
    /// <summary>
    /// Last decoded source at preview size, reused while decodedPath still names the photo being
    /// rendered.
    /// </summary>
    private PixelImage? decoded;
    private string decodedPath = "";
    /// <summary>
    /// Volatile because it is set on the request thread and cleared on a worker thread.
    /// </summary>
    private volatile bool transfer;
    /// <summary>
    /// Stays false until init runs, so Stop cannot overwrite the stored session with the empty
    /// default.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Cleared at the start of each command and reported through State, so a reply shows only
    /// warnings raised by that command.
    /// </summary>
    private string? warning;

    /// <summary>
    /// Creates the cache folder and deletes png and jpg files left by an earlier run; other files
    /// there are kept.
    /// </summary>
    public EditorHost(string root)
    {
        this.root = root;
        cache = Path.Combine(root, "preview-cache");
        Directory.CreateDirectory(cache);
        foreach (string file in Directory.EnumerateFiles(cache))
            if (Path.GetExtension(file) is ".png" or ".jpg") File.Delete(file);
    }

    /// <summary>
    /// The lock keeps each JSON line whole while workers and the request thread write at the same
    /// time, and the flush makes the line visible to the reader at once.
    /// </summary>
    public void Write(object value)
    {
        lock (outputGate) { Console.WriteLine(JsonSerializer.Serialize(value)); Console.Out.Flush(); }
    }

    /// <summary>
    /// Builds the snapshot returned after every synchronous command. A preset store that fails to
    /// load does not fail the command; it yields an empty list and presetError. activePreset is the
    /// first preset whose Apply returns a recipe equal under == to the active one, so applying it
    /// would change nothing.
    /// </summary>
    private object State()
    {
        List<UserPreset> presets;
        string? presetError = null;
        try { presets = PresetStore.Load(root).Presets; }
        catch (Exception error) { presets = []; presetError = error.Message; }
        EditRecipe? active = session.Photos.FirstOrDefault(p => p.Id == session.ActiveId)?.Edit;
        var activePhoto = session.Photos.FirstOrDefault(p => p.Id == session.ActiveId);
        return new { session, looks = LookCatalog.All, presets, presetError, warning,
            legacyReady = legacy is not null, activePhotoProfile = activePhoto is null ? null : CameraMarks.Resolve(activePhoto.Metadata)?.Name,
            activePreset = active is null ? null : presets.FirstOrDefault(p => p.Apply(active) == active)?.Id };
    }

    /// <summary>
    /// Uses the request's photoId when given, otherwise the session's active id; First throws when
    /// no photo matches, and Accept reports that as an error.
    /// </summary>
    private PhotoEntry Active(JsonElement r) => session.Photos.First(p => p.Id == (r.TryGetProperty("photoId", out var id) ? id.GetString() : session.ActiveId));
    private static string Str(JsonElement r, string name) => r.GetProperty(name).GetString()!;
    /// <summary>
    /// True only when the property exists and is the JSON literal true; a missing property or any
    /// other kind gives false.
    /// </summary>
    private static bool Bool(JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    private void Save() => SessionStore.Save(root, session);

    /// <summary>
    /// Cancels every running job, then saves only if init has run.
    /// </summary>
    public void Stop()
    {
        // A job finishing meanwhile disposes its source; it needs no cancel then.
        foreach (var job in jobs.Values) try { job.Cancel(); } catch (ObjectDisposedException) { }
        if (initialized) Save();
    }

    /// <summary>
    /// Synchronous ops reply with the saved State, and any exception becomes an error reply under
    /// the same id. Async ops return early without replying, because Start writes their reply.
    /// </summary>
    public void Accept(JsonElement r)
    {
        long id = r.GetProperty("id").GetInt64();
        string op = Str(r, "op");
        // Cancel is handled outside the try. It neither saves nor returns state, and an unknown
        // target, or one that has just finished and disposed its source, still answers true.
        if (op == "cancel") { if (jobs.TryGetValue(r.GetProperty("target").GetInt64(), out var job)) try { job.Cancel(); } catch (ObjectDisposedException) { } Write(new { id, result = true }); return; }
        try
        {
            warning = null;
            switch (op)
            {
                case "init":
                    // When loading fails, the unreadable file is copied aside under a random
                    // suffix before an empty session starts, because the next Save overwrites
                    // session.json.
                    try { session = SessionStore.Load(root); }
                    catch (Exception error) { string path = Path.Combine(root, "session.json"); if (File.Exists(path)) File.Copy(path, path + ".unreadable-" + Guid.NewGuid().ToString("N")); session = new(); warning = "session could not be restored; previous file preserved: " + error.Message; }
                    initialized = true;
                    // Photos with no tone curve and all four of Highlights, Shadows, Whites and
                    // Blacks at zero get an empty curve. Photos with any of those set keep a null
                    // curve, so tone-region controls on them take the generic path below.
                    foreach (var previous in session.Photos)
                        if (previous.Edit.ToneCurve is null && previous.Edit.Highlights == 0 && previous.Edit.Shadows == 0 && previous.Edit.Whites == 0 && previous.Edit.Blacks == 0) previous.Edit = previous.Edit with { ToneCurve = new() };
                    // Legacy assets are loaded only when preset.xmp exists; a load or compile
                    // failure leaves the files on disk and only raises a warning.
                    if (File.Exists(Path.Combine(root, "look", "preset.xmp")))
                    {
                        try
                        {
                            legacy = UsualLook.Load(Path.Combine(root, "look", "preset.xmp"), Path.Combine(root, "look", "profile.xmp"));
                            legacy.Compile();
                        }
                        catch (Exception error) { legacy = null; warning = "legacy assets unavailable; original files preserved: " + error.Message; }
                    }
                    break;
                case "open":
                    if (transfer) throw new IOException("wait for the current transfer");
                    var opened = Add(r.GetProperty("paths").EnumerateArray().Select(p => p.GetString()!));
                    // The first newly added photo becomes active; if every path was a duplicate,
                    // unsupported or failed, the active photo is unchanged.
                    if (opened.Count > 0) session.ActiveId = opened[0];
                    break;
                case "active": foreach (var photo in session.Photos) photo.EndChangeGroup(); session.ActiveId = Str(r, "photoId"); break;
                // Replaces the whole recipe; the optional key is passed to Change and defaults to
                // an empty string.
                case "edit": Active(r).Change(JsonSerializer.Deserialize<EditRecipe>(r.GetProperty("recipe"))!, r.TryGetProperty("key", out var key) ? key.GetString()! : ""); break;
                case "control":
                {
                    var photo = Active(r); string name = Str(r, "name"); var recipe = photo.Edit;
                    // A name that parses as a ToneRegion moves the curve slider only when the
                    // photo has a curve. Any other name is set by round-tripping the recipe
                    // through JSON: the named property is replaced with the raw value, and the
                    // result is deserialized back. For example, name Temperature with value 5500
                    // sets json["Temperature"], and a name absent from the serialized recipe is
                    // rejected.
                    if (Enum.TryParse<ToneRegion>(name, out var region) && recipe.ToneCurve is not null) recipe = recipe with { ToneCurve = recipe.ToneCurve.WithSlider(region, r.GetProperty("value").GetSingle()) };
                    else { var json = JsonSerializer.SerializeToNode(recipe)!.AsObject(); if (!json.ContainsKey(name)) throw new InvalidDataException("unknown editing control"); json[name] = JsonNode.Parse(r.GetProperty("value").GetRawText()); recipe = JsonSerializer.Deserialize<EditRecipe>(json)!; }
                    // Setting white balance by hand turns off AsShot.
                    if (name is "Temperature" or "Tint") recipe = recipe with { AsShot = false };
                    photo.Change(recipe, name);
                    break;
                }
                case "hsl":
                {
                    var band = Enum.Parse<ColorBand>(Str(r, "band"));
                    var channel = (HslChannel)r.GetProperty("channel").GetInt32();
                    // The change key combines channel and band, so repeated changes to the same
                    // pair share one key.
                    Active(r).Change(Active(r).Edit with { Hsl = Active(r).Edit.Hsl.With(band, channel, r.GetProperty("value").GetSingle()) }, "HSL " + channel + " " + band);
                    break;
                }
                case "curve":
                {
                    var photo = Active(r);
                    var curve = photo.Edit.ToneCurve;
                    // With convert, a curve is built from the photo's slider values; otherwise the
                    // existing curve is used, or a new default. The point move is applied next,
                    // and reset runs last, so it overrides both.
                    curve = Bool(r, "convert") ? ToneCurveSettings.FromControls(photo.Edit) : curve ?? new ToneCurveSettings();
                    if (r.TryGetProperty("region", out var region))
                        curve = curve.Move(Enum.Parse<ToneRegion>(region.GetString()!), r.GetProperty("x").GetSingle(), r.GetProperty("y").GetSingle());
                    if (Bool(r, "reset")) curve = new();
                    photo.Change(photo.Edit with { ToneCurve = curve }, "tone curve");
                    break;
                }
                case "rotate":
                {
                    var photo = Active(r); var recipe = photo.Edit;
                    // Rotation counts quarter turns modulo 4, so 3 becomes 0. The crop turns with
                    // the image, and the perspective pair turns too: Horizontal a and Vertical b
                    // become Horizontal -b and Vertical a. Straighten is kept.
                    photo.Change(recipe with { Rotation = (recipe.Rotation + 1) % 4, Crop = recipe.Crop.RotateClockwise(), Horizontal = -recipe.Vertical, Vertical = recipe.Horizontal, Straighten = recipe.Straighten }); break;
                }
                case "begin": Active(r).BeginChangeGroup(Str(r, "key")); break;
                case "end": Active(r).EndChangeGroup(); break;
                // Ending the open group first means changes still grouped are committed before
                // Undo or Redo acts.
                case "undo": Active(r).EndChangeGroup(); Active(r).Undo(); break;
                case "redo": Active(r).EndChangeGroup(); Active(r).Redo(); break;
                // Resets to a fresh recipe with an empty curve, the same starting recipe Add gives
                // new photos.
                case "reset": Active(r).Change(new EditRecipe { ToneCurve = new() }); break;
                case "apply":
                {
                    var recipe = Active(r).Edit;
                    // Each selected photo gets the active recipe. An unknown id throws midway, so
                    // photos earlier in the list keep the change in memory while the reply is an
                    // error.
                    foreach (var selected in r.GetProperty("selected").EnumerateArray()) session.Photos.First(p => p.Id == selected.GetString()).Change(recipe);
                    break;
                }
                case "remove":
                    var ids = r.GetProperty("selected").EnumerateArray().Select(p => p.GetString()!).ToHashSet();
                    session.Photos.RemoveAll(p => ids.Contains(p.Id));
                    // If the active photo was removed, the first remaining photo becomes active,
                    // or null when none remain.
                    if (ids.Contains(session.ActiveId!)) session.ActiveId = session.Photos.FirstOrDefault()?.Id;
                    break;
                case "clear": session.Photos.Clear(); session.ActiveId = null; break;
                case "relink":
                {
                    var photo = Active(r); string path = Path.GetFullPath(Str(r, "path"));
                    if (!PhotoReader.Supported(path) || !File.Exists(path)) throw new IOException("choose a supported photo");
                    // Clearing decodedPath forces the next render to decode again, even when the
                    // new path equals the old one.
                    photo.Path = path; photo.Metadata = PhotoReader.ReadMetadata(path); photo.SourceLength = new FileInfo(path).Length; photo.SourceModifiedUtc = File.GetLastWriteTimeUtc(path); decodedPath = ""; break;
                }
                case "preferences":
                    if (r.TryGetProperty("dark", out var dark)) session.Dark = dark.GetBoolean();
                    if (r.TryGetProperty("histogram", out var histogram)) session.ShowRgbHistogram = histogram.GetBoolean();
                    if (r.TryGetProperty("panes", out var panes)) session.ExpandedPanes = JsonSerializer.Deserialize<Dictionary<string, bool>>(panes);
                    if (r.TryGetProperty("hslChannel", out var hslChannel))
                    {
                        var value = (HslChannel)hslChannel.GetInt32();
                        // The cast accepts any integer, so undefined channel values are rejected
                        // here before they reach the session.
                        if (!Enum.IsDefined(value)) throw new InvalidDataException("unknown color mix channel");
                        session.HslChannel = value;
                    }
                    break;
                case "preset":
                {
                    string action = Str(r, "action");
                    // Apply refuses a result that uses a look at a nonzero amount when LookCatalog
                    // cannot resolve that look with the current legacy assets.
                    if (action == "apply") { var preset = PresetStore.Load(root).Presets.First(p => p.Id == Str(r, "presetId")); var result = preset.Apply(Active(r).Edit); if (result.UseLook && result.LookAmount > 0 && LookCatalog.Resolve(result.LookId, legacy) is null) throw new IOException("this preset needs unavailable legacy profile assets"); Active(r).Change(result); }
                    else if (action == "create") PresetStore.Create(root, Str(r, "name"), (PresetParts)r.GetProperty("parts").GetInt32(), Active(r).Edit);
                    else if (action == "update")
                    {
                        var expected = JsonSerializer.Deserialize<UserPreset>(r.GetProperty("expected"))!;
                        // The client's copy of the preset goes to PresetStore as expected. With
                        // replace, the active recipe becomes the preset's recipe; otherwise the
                        // expected recipe is kept.
                        var recipe = Bool(r, "replace") ? Active(r).Edit : expected.Recipe;
                        PresetStore.Update(root, expected.Id, Str(r, "name"), (PresetParts)r.GetProperty("parts").GetInt32(), recipe, expected);
                    }
                    else if (action == "delete") { var expected = JsonSerializer.Deserialize<UserPreset>(r.GetProperty("expected"))!; PresetStore.Delete(root, expected.Id, expected); }
                    break;
                }
                case "installLegacy":
                {
                    // The new files are loaded and compiled before anything is copied, so a bad
                    // pair changes neither the stored files nor legacy; legacy is replaced only
                    // after both copies succeed.
                    var next = UsualLook.Load(Str(r, "preset"), Str(r, "profile")); next.Compile(); Directory.CreateDirectory(Path.Combine(root, "look"));
                    File.Copy(Str(r, "preset"), Path.Combine(root, "look", "preset.xmp"), true); File.Copy(Str(r, "profile"), Path.Combine(root, "look", "profile.xmp"), true); legacy = next; break;
                }
                case "scan": case "pick": case "render": case "autoBalance": case "thumbnail":
                    // Returns without Save or a reply, because the job writes its own result.
                    Start(id, r, op); return;
                case "export": case "import":
                    if (transfer) throw new IOException("wait for the current transfer");
                    if (op == "export")
                    {
                        // The validated options are saved before the job starts, so they persist
                        // even if the transfer later fails.
                        session.Export = JsonSerializer.Deserialize<ExportOptions>(r.GetProperty("options"))!.Validate();
                        session.Format = session.Export.Format;
                        session.ExportFolder = Str(r, "folder");
                    }
                    else session.ImportFolder = Str(r, "destination");
                    Save();
                    Start(id, r, op); return;
                default: throw new InvalidDataException("unknown editor command");
            }
            // Saves after every synchronous command, even one that changed nothing.
            Save(); Write(new { id, result = State() });
        }
        catch (Exception error) { Write(new { id, error = error.Message }); }
    }

    /// <summary>
    /// Folders are expanded one level only, since GetFiles is not recursive. Unsupported files are
    /// skipped, and paths already in the session are skipped by exact string comparison. Failures
    /// are collected per file or per path, and only the first five reach the warning. Returns the
    /// ids of the new entries in the order they were added.
    /// </summary>
    private List<string> Add(IEnumerable<string> paths)
    {
        var added = new List<string>();
        var failures = new List<string>();
        foreach (string raw in paths)
        {
            try
            {
                foreach (string path in Directory.Exists(raw) ? Directory.GetFiles(raw) : [raw])
                {
                    if (!PhotoReader.Supported(path)) continue;
                    try
                    {
                        string full = Path.GetFullPath(path);
                        if (session.Photos.Any(p => p.Path == full)) continue;
                        var file = new FileInfo(full);
                        var entry = new PhotoEntry { Path = full, Metadata = PhotoReader.ReadMetadata(full), SourceLength = file.Length, SourceModifiedUtc = file.LastWriteTimeUtc, Edit = new() { ToneCurve = new() } };
                        session.Photos.Add(entry); added.Add(entry.Id);
                    }
                    catch (Exception error) { failures.Add(Path.GetFileName(path) + ": " + error.Message); }
                }
            }
            catch (Exception error) { failures.Add(raw + ": " + error.Message); }
        }
        if (failures.Count > 0) warning = "some photos could not be opened: " + string.Join("; ", failures.Take(5));
        return added;
    }

    /// <summary>
    /// Everything the worker needs is read from the session here on the calling thread; the worker
    /// itself never touches session.
    /// </summary>
    private void Start(long id, JsonElement r, string op)
    {
        var photo = op is "render" or "pick" or "autoBalance" ? Active(r) : null;
        var recipe = photo?.Edit; var path = photo?.Path; var metadata = photo?.Metadata;
        // Selected ids are resolved now, so an unknown id throws before transfer is set or a job
        // is registered, and Accept reports the error.
        var exports = op == "export"
            ? r.GetProperty("selected").EnumerateArray().Select(p => session.Photos.First(x => x.Id == p.GetString())).Select(p => new ExportItem(p.Path, p.Edit, p.Metadata)).ToArray()
            : Array.Empty<ExportItem>();
        var options = session.Export;
        // The source is registered before the task starts, so a cancel that arrives right away can
        // find it.
        var source = new CancellationTokenSource(); jobs[id] = source; var token = source.Token;
        if (op is "export" or "import") transfer = true;
        Task.Run(async () =>
        {
            void Progress(TransferProgress progress) => Write(new { id, progress });
            try
            {
                object result;
                if (op == "thumbnail")
                {
                    await thumbnailGate.WaitAsync(token);
                    // Thumbnail takes no token, so cancellation is checked after the decode and
                    // the bytes are dropped if it was requested.
                    try { byte[] png = reader.Thumbnail(Str(r, "path"), 240); token.ThrowIfCancellationRequested(); result = new { png = Convert.ToBase64String(png) }; }
                    finally { thumbnailGate.Release(); }
                }
                else if (op == "scan") result = new ImportService().Scan(Str(r, "root"), token, new ImmediateProgress<TransferProgress>(Progress));
                else if (op == "import") result = await new ImportService().CopyAsync(Str(r, "root"), JsonSerializer.Deserialize<ImportPhoto[]>(r.GetProperty("photos"))!, Str(r, "destination"), token, new ImmediateProgress<TransferProgress>(Progress));
                else if (op == "export")
                {
                    var results = new List<ExportResult>();
                    bool cancelled = false;
                    // Items export one after another. On cancellation the loop stops and the
                    // result lists the finished exports with cancelled set, rather than an error;
                    // any other exception aborts the whole export as an error.
                    for (int i = 0; i < exports.Length; i++)
                    {
                        int item = i;
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            // Per-item progress is scaled into the whole run. With 4 items, item
                            // index 1 at fraction 0.5 gives (1 + 0.5) / 4 = 0.375 and a stage
                            // prefix of 2 / 4.
                            results.Add(new ExportService(reader).Export(exports[i], Str(r, "folder"), options, legacy, token, new ImmediateProgress<TransferProgress>(p => Progress(p with { Stage = $"{item + 1} / {exports.Length}: {p.Stage}", Fraction = (item + p.Fraction) / exports.Length }))));
                        }
                        catch (OperationCanceledException) { cancelled = true; break; }
                        GC.Collect();
                    }
                    result = new { exports = results, cancelled };
                }
                else
                {
                    await renderGate.WaitAsync(token);
                    try
                    {
                        // Decodes at 1800 only when there is no cached image or the path differs.
                        // The cancellation check comes before assignment, so a canceled decode
                        // never replaces the cache.
                        if (decoded is null || decodedPath != path) { var next = reader.Decode(path!, 1800, token); token.ThrowIfCancellationRequested(); decoded = next; decodedPath = path!; }
                        if (op == "autoBalance") { var balance = ImageEngine.AutoWhiteBalance(decoded, metadata!); result = new { temperature = balance.Temperature, tint = balance.Tint }; }
                        else if (op == "pick")
                        {
                            var geometry = ImageEngine.Geometry(decoded, recipe!);
                            // x and y are fractions of the rotated and cropped geometry. For
                            // example, x 0.5 on width 1000 gives column 500, and x 1.0 gives 1000,
                            // clamped to 999.
                            int x0 = Math.Clamp((int)(r.GetProperty("x").GetDouble() * geometry.Width), 0, geometry.Width - 1);
                            int y0 = Math.Clamp((int)(r.GetProperty("y").GetDouble() * geometry.Height), 0, geometry.Height - 1);
                            var sum = System.Numerics.Vector3.Zero;
                            for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++)
                            {
                                // Pixels hold three floats per pixel, row by row. Clamping repeats
                                // edge pixels, so the 7 by 7 window always has 49 samples, and the
                                // sum is divided by 49.
                                int index = (Math.Clamp(y0 + dy, 0, geometry.Height - 1) * geometry.Width + Math.Clamp(x0 + dx, 0, geometry.Width - 1)) * 3;
                                sum += new System.Numerics.Vector3(geometry.Pixels[index], geometry.Pixels[index + 1], geometry.Pixels[index + 2]);
                            }
                            var balance = ImageEngine.NeutralWhiteBalance(sum / 49, metadata!); result = new { temperature = balance.Temperature, tint = balance.Tint };
                        }
                        else
                        {
                            var input = Bool(r, "before") ? recipe!.Before() : recipe!;
                            // Crop mode renders the full frame so the whole image is visible while
                            // cropping.
                            if (Bool(r, "crop")) input = input with { Crop = new(0, 0, 1, 1) };
                            var preview = decoded; if (Bool(r, "draft")) preview = ImageEngine.ResizePreview(decoded, 900, token);
                            PhotoHistogram? inputHistogram = null;
                            // The callback captures a histogram of the image before the tone
                            // curve; the second histogram describes the final output.
                            var output = ImageEngine.Render(preview, input, metadata!, legacy, token, beforeToneCurve: img => inputHistogram = PhotoHistogram.Create(img, false, token));
                            var histogram = PhotoHistogram.Create(output, true, token);
                            using var bitmap = ImageEngine.ToBitmap(output);
                            // The requested page is clamped into range; for example, page 5 with 3
                            // pages becomes 2.
                            int pages = FrameEngine.PageCount(output.OriginalWidth, output.OriginalHeight, input.Frame); int page = Math.Clamp(r.GetProperty("page").GetInt32(), 0, pages - 1);
                            // The frame is drawn only when asked for and not cropping; otherwise a
                            // copy is used, so display can be disposed apart from bitmap.
                            using var display = Bool(r, "frame") && !Bool(r, "crop") ? FrameEngine.Render(bitmap, metadata!, input, page, 1600, output.OriginalWidth, output.OriginalHeight) : bitmap.Copy();
                            using var image = SKImage.FromBitmap(display); using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                            // The file is named after the request id, and cancellation is checked
                            // before writing, so a canceled render leaves no preview file.
                            string outputPath = Path.Combine(cache, id + ".png"); token.ThrowIfCancellationRequested(); File.WriteAllBytes(outputPath, data.ToArray());
                            // The curve is sampled at 257 points, i / 256 for i from 0 to 256,
                            // covering 0 to 1 inclusive.
                            var curve = recipe!.ToneCurve?.Compile();
                            result = new { preview = outputPath, originalWidth = decoded.OriginalWidth, originalHeight = decoded.OriginalHeight,
                                width = display.Width, height = display.Height, frames = pages, page, inputHistogram, histogram,
                                curve = curve is null ? Array.Empty<float>() : Enumerable.Range(0, 257).Select(i => curve.At(i / 256f)).ToArray() };
                        }
                    }
                    finally { renderGate.Release(); }
                }
                // Transfer is cleared before the result is written, so a client that reacts to the
                // reply can start the next transfer at once.
                if (op is "export" or "import") transfer = false;
                Write(new { id, result });
            }
            catch (Exception error) { Write(new { id, error = error is OperationCanceledException || token.IsCancellationRequested ? "canceled" : error.Message }); }
            finally { if (op is "export" or "import") transfer = false; jobs.TryRemove(id, out _); source.Dispose(); }
        });
    }
}
