using System;
using System.IO;
using System.Linq;
using RunicAutomation.Operations;
using Xunit;

namespace RunicAutomation.Tests;

public class AutomationJobTests
{
    [Fact]
    public void NetworkBecomesReadyAndTheAuthorityAnswersARegisteredKind()
    {
        using var world = new TestWorld();
        Assert.True(InventoryOperationNetwork.Ready);
        string uid = ZNet.instance.GetWorldUID().ToString();
        Assert.True(Directory.Exists(Path.Combine(world.SavePath, "RunicOperations", uid, "journal")) ||
            Directory.GetFileSystemEntries(Path.Combine(world.SavePath, "RunicOperations", uid)).Length > 0);
        int status = -1; string reason = null;
        Assert.True(InventoryOperationNetwork.Send(uid, Guid.NewGuid().ToString("N"), "drawer.interact.v1", new byte[] { 1, 2, 3 }, (s, r, _) => { status = s; reason = r; }));
        TestWorld.Run(1f);
        Assert.Equal((int)OperationStatus.Denied, status);
        Assert.NotEqual("unsupported-operation", reason);
    }
}
