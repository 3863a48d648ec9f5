using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class ToolStateServiceTests
{
    [Fact]
    public void SetEnabled_IsReadBackByAnotherInstance_AndACorruptFileReadsAsOff()
    {
        var path = SavedFile.AppData("tools.json");
        using var saved = new SavedFile(path);
        new ToolStateService().SetEnabled("test.a", true);
        new ToolStateService().SetEnabled("test.b", true);
        new ToolStateService().SetEnabled("test.b", false);
        var state = new ToolStateService();
        Assert.Equal((true, false, false), (state.GetEnabled("test.a"), state.GetEnabled("test.b"), state.GetEnabled("test.unknown")));

        File.WriteAllText(path, "{ nao e json");
        Assert.False(state.GetEnabled("test.a"));
        state.SetEnabled("test.c", true);
        Assert.True(new ToolStateService().GetEnabled("test.c"));
    }
}
