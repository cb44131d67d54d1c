/*
 * Four ways to size an export, with Original as the zero default.
 */
namespace Konbini.Core;

public enum ExportResolution
{
    Original,
    LongEdge,
    FitBox,
    Instagram
}
