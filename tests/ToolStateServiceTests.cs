using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class ToolStateServiceTests
{
    [Fact]
    public void SetEnabled_IsReadBack()
    {
        var state = new ToolStateService();
        state.SetEnabled("test.tool", true);
        Assert.True(new ToolStateService().GetEnabled("test.tool"));
    }
}
