/*
 * Records one source text item with its line, column and optional flag.
 */
namespace Recipes;

public sealed record SourceToken(long Id, string Text, int Line, int Column, bool IsOptional = false);
