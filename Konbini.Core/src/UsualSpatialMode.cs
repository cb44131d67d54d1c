/*
 * Six spatial modes, with Preset rather than None as the zero default.
 */
namespace Konbini.Core;

public enum UsualSpatialMode
{
    Preset,
    None,
    HazeOnly,
    TextureOnly,
    ClaritySensitivity,
    MatchObservedRaf
}
