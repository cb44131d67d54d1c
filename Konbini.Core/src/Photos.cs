/*
 * Keeps each photo's edit with its undo history, and saves and loads the whole session as indented
 * JSON in session.json under a root folder. PhotoEntry.Change either pushes a new step or, for
 * repeated keyed changes, overwrites the latest one. BeginChangeGroup and EndChangeGroup bracket a
 * run of changes and discard it if it ends where it started. SessionStore.Load checks and repairs
 * what it reads, and Save replaces the file through a temporary copy.
 */
using System.IO;
using System.Text.Json;

namespace Konbini.Core;

public sealed class PhotoEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string Name => System.IO.Path.GetFileName(Path);
    public PhotoMetadata Metadata { get; set; } = new();
    public EditRecipe Edit { get; set; } = new();
    public string Error { get; set; } = "";
    public long SourceLength { get; set; }
    public DateTime SourceModifiedUtc { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    private readonly List<EditRecipe> history = [];
    /// <summary>
    /// cursor points at the history entry that matches Edit; history stays empty until the first
    /// real change, which seeds it with the state before that change.
    /// </summary>
    private int cursor;
    private string lastKey = "";
    private string groupKey = "";
    private DateTime lastTime;
    private List<EditRecipe>? groupHistory;
    private EditRecipe? groupStart;
    private int groupCursor;

    public bool CanUndo => cursor > 0;
    public bool CanRedo => cursor + 1 < history.Count;

    public bool Change(EditRecipe next, string key = "")
    {
        next = next.Validate();
        // The comparison is by value, so an edit equal to the current one leaves history untouched
        // and returns false.
        if (next == Edit) return false;
        if (history.Count == 0) history.Add(Edit);
        if (CanRedo) history.RemoveRange(cursor + 1, history.Count - cursor - 1);
        var now = DateTime.UtcNow;
        // A repeat of the same non-empty key overwrites the current step, either inside a group
        // opened with that key or within 700 ms of the previous change, so dragging one slider
        // yields one undo step. cursor > 0 keeps the seeded original from being overwritten.
        if (key.Length > 0 && key == lastKey && (groupKey == key || now - lastTime < TimeSpan.FromMilliseconds(700)) && cursor > 0)
            history[cursor] = next;
        else
        {
            history.Add(next);
            cursor++;
        }
        Edit = next;
        lastKey = key;
        lastTime = now;
        return true;
    }

    public void Undo()
    {
        if (CanUndo)
        {
            Edit = history[--cursor];
            // Clearing lastKey makes the next keyed change a new step instead of overwriting the
            // state just restored.
            lastKey = "";
        }
    }

    public void Redo()
    {
        if (CanRedo)
        {
            Edit = history[++cursor];
            lastKey = "";
        }
    }

    public void BeginChangeGroup(string key)
    {
        EndChangeGroup();
        groupKey = key;
        groupStart = Edit;
        // Snapshots history and cursor so that EndChangeGroup can roll them back.
        groupHistory = history.ToList();
        groupCursor = cursor;
        lastKey = "";
    }

    public void EndChangeGroup()
    {
        // A group that ends on the state it began with has its steps dropped by restoring the
        // snapshot.
        if (groupStart == Edit && groupHistory is not null)
        {
            history.Clear();
            history.AddRange(groupHistory);
            cursor = groupCursor;
        }
        groupKey = lastKey = "";
        groupHistory = null;
        groupStart = null;
    }
}

public sealed class SessionDocument
{
    public int Version { get; set; } = 1;
    public bool Dark { get; set; }
    public bool ShowRgbHistogram { get; set; }
    public Dictionary<string, bool> ExpandedPanes { get; set; } = [];
    public HslChannel HslChannel { get; set; }
    public ExportOptions Export { get; set; } = new();
    public string ExportFolder { get; set; } = "";
    public string ImportFolder { get; set; } = "";
    public List<PhotoEntry> Photos { get; set; } = [];
    public string? ActiveId { get; set; }
    public ExportFormat Format { get; set; }
}

public static class SessionStore
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static SessionDocument Load(string root)
    {
        string path = Path.Combine(root, "session.json");
        if (!File.Exists(path)) return new();
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var session = JsonSerializer.Deserialize<SessionDocument>(document, Options)
            ?? throw new InvalidDataException("empty session file");
        if (session.Version != 1) throw new InvalidDataException("unsupported session version");
        if (!Enum.IsDefined(session.Format)) throw new InvalidDataException("unsupported export format");
        session.Export = (session.Export ?? new()).Validate();
        session.ExpandedPanes ??= [];
        if (!Enum.IsDefined(session.HslChannel)) session.HslChannel = HslChannel.Hue;
        for (int i = 0; i < session.Photos.Count; i++)
        {
            var photo = session.Photos[i];
            var element = document.RootElement.GetProperty("Photos")[i];
            // Checks the raw JSON because a missing LookId cannot be told apart from the
            // deserialized default; photos without one get "the-usual".
            if (!element.TryGetProperty("Edit", out var edit) || !edit.TryGetProperty("LookId", out _))
                photo.Edit = photo.Edit with { LookId = "the-usual" };
            photo.Edit = photo.Edit.Validate();
            // Re-reads metadata from the source file when no exposure text was stored and the file
            // still exists.
            if (photo.Metadata.Exposure.Length == 0 && File.Exists(photo.Path))
                photo.Metadata = PhotoReader.RefreshMetadata(photo.Path, photo.Metadata);
        }
        return session;
    }

    public static void Save(string root, SessionDocument session)
    {
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, "session.json");
        // Writing to a uniquely named temporary file and then moving it over session.json with
        // overwrite means a failed write never leaves session.json half written. The finally
        // removes any leftover temporary file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(session, Options));
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
