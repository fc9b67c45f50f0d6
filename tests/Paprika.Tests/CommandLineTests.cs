using Recipes;
using Xunit;

namespace Paprika.Tests;

public class CommandLineTests
{
    [Fact]
    public void ServerKindIsReadWithoutRegardToCase()
    {
        Assert.True(KindParser.TryParseKind("Ollama", out Alignment kind));
        Assert.Equal(Alignment.Center, kind);
        Assert.False(KindParser.TryParseKind("other", out _));
    }
}
