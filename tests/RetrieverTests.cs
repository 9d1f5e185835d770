/*
 * Checks the shared host's document retrievers. For another program's window none of them answers.
 * For windows of their own programs, where no COM object can be reached, each prints the error the
 * COM layer gave, and the host still lists afterwards.
 */
using Xunit;

namespace Tests;

[Collection("host")]
public class RetrieverTests
{
    private readonly HostFixture host;

    public RetrieverTests(HostFixture host) => this.host = host;

    [Fact]
    public void RetrieversAnswerNoDocumentForAnotherProgramsWindow()
    {
        var printed = host.Run("list", "document notepad 1234 notes.txt");

        Assert.Contains("document retriever: FileExplorerRetriever", printed);
        Assert.Contains("document retriever: InventorRetriever", printed);
        Assert.Contains("document retriever: VisioRetriever", printed);
        // A retriever that answers prints its name followed by a colon, so the name without a
        // colon shows only that it is registered.
        Assert.DoesNotContain("FileExplorerRetriever:", printed);
        Assert.DoesNotContain("VisioRetriever:", printed);
        // The program name Inventor's retriever matches is a hidden string, and no table ships.
        Assert.DoesNotContain("InventorRetriever: group=", printed);
    }

    [Theory]
    [InlineData("document VISIO 77 Drawing1", "VisioRetriever: error: COMException: ")]
    [InlineData("document explorer 78 Documents", "FileExplorerRetriever: error: PlatformNotSupportedException: ")]
    public void WindowOfAProgramWithNoComFailsAsTheComLayerSaysAndTheHostGoesOn(string command, string expected)
    {
        var printed = host.Run(command, "list");

        Assert.Contains(expected, printed);
        Assert.Contains("document retriever: VisioRetriever", printed);
    }
}
