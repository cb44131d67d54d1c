/*
 * Three export formats, numbered zero to two from Jpeg to Tiff16.
 */
namespace Konbini.Core;

public enum ExportFormat
{
    Jpeg,
    Png,
    Tiff16
}
