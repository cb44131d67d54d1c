namespace Konbini.Core;

/// <summary>
/// A look as the app lists it.
/// </summary>
public sealed record LookDescription(string Id, string Name, string Fidelity);

/// <summary>
/// The looks that recipes may name, and the instance that renders each.
/// </summary>
public static class LookCatalog
{
    public static IReadOnlyList<LookDescription> All { get; } =
    [
        new("the-usual", "The Usual", UsualLook.Fidelity),
        new("the-usual-native-v1", "The Usual (native v1)", NativeUsualLook.Fidelity),
        new("the-usual-native-v2", "The Usual (native v2)", RefinedUsualLook.Fidelity),
        new("the-usual-native-v3", "The Usual (native v3)", ShadowUsualLook.Fidelity),
        new("night-city", "Night City", "native look"),
        new("triple-x", "Triple X", "native look"),
    ];

    public static bool Contains(string id) => All.Any(look => look.Id == id);

    /// <summary>
    /// The built-in instance, or for "the-usual" the installed look; null when that is not
    /// installed or the id is unknown.
    /// </summary>
    public static IPhotoLook? Resolve(string id, IPhotoLook? installedLook) => id switch
    {
        "the-usual" => installedLook?.Id == id ? installedLook : null,
        "the-usual-native-v1" => NativeUsualLook.Instance,
        "the-usual-native-v2" => RefinedUsualLook.Instance,
        "the-usual-native-v3" => ShadowUsualLook.Instance,
        "night-city" => NightCityLook.Instance,
        "triple-x" => TripleXLook.Instance,
        _ => null,
    };

    public static LookDescription Describe(string id) =>
        All.FirstOrDefault(look => look.Id == id) ?? throw new InvalidDataException($"unsupported look: {id}");
}
