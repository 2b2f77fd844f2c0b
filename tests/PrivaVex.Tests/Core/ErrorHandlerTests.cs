/*
 * Checks that ErrorHandler.Handle turns an exception into a SectionError whose title is the
 * section name plus " error" and whose message is the caller's text. Its detail lists each
 * exception of the inner chain as "Type: message", outermost first, one per line.
 */
using PrivaVex.Core.Diagnostics;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class ErrorHandlerTests
{
    [Fact]
    public void Handle_Exception_PutsTheWholeChainInTheDetail()
    {
        var exception = new IOException("copy failed", new UnauthorizedAccessException("access denied"));

        SectionError error = ErrorHandler.Handle("Migration", exception, "The migration could not finish.");

        Assert.True(error.HasError);
        Assert.Equal(("Migration error", "The migration could not finish."), (error.Title, error.Message));
        Assert.Equal("IOException: copy failed" + Environment.NewLine + "UnauthorizedAccessException: access denied", error.Detail);
    }
}
