/*
 * Result codes for symbol lookup: resolved, or the symbol is undefined.
 */
namespace Ixtarex.Sequences
{
    public enum SymbolStatus
    {
		OK = 0,
		UndefinedSymbol = 1
	}
}
