/*
 * Four matte styles, with Classic as the zero default.
 */
namespace Konbini.Core;

public enum MatteStyle
{
    Classic,
    StoreFascia,
    NightWindow,
    Receipt
}
