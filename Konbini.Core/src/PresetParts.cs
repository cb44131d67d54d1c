/*
 * Combinable bit flags; Default is 31, the first five flags, and All is 255, all eight.
 */
namespace Konbini.Core;

[Flags]
public enum PresetParts
{
    Look = 1,
    Light = 2,
    Color = 4,
    Detail = 8,
    Effects = 16,
    WhiteBalance = 32,
    Alignment = 64,
    Frame = 128,
    Default = Look | Light | Color | Detail | Effects,
    All = 255
}
