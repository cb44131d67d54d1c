/*
 * Four frame choices, with None at zero, so a default value means None.
 */
namespace Konbini.Core;

public enum FrameMode
{
    None,
    Frame,
    Panorama,
    Smart
}
