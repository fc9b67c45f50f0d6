/*
 * Small contracts; IJobRunner extends IDisposable, so a runner can sit in a using statement.
 */
using System;

namespace Recipes;

public interface IPrintable
{
    bool CanPrint { get; }

    void Print();
}

public interface IHighlightable
{
    bool IsHighlighted { get; set; }
}

public interface INetworkListener
{
    void NetworkStatusChanged(ConnectionState state);
}

public interface IJobRunner : IDisposable
{
    BlockRecord Run(OverrideRecord record);
}

public interface IParser
{
    ParsedIngredientLine Parse(string text);
}
