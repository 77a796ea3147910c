/*
 * Exercises the file-backed operation journal and endpoint store, each test working in its own
 * subfolder of a random temp folder. Journal tests save records built by Record, close and reopen
 * the folder, and check which saves, opens and deletions succeed or throw. Endpoint tests import
 * images, advance them with CompareExchange and read them back through fresh instances. Both
 * groups then copy, rename or Corrupt the stored files and expect InvalidDataException on the next
 * open, read or enumeration.
 */
using System;
using System.IO;
using System.Linq;
using RunicAutomation.Operations;
using Xunit;

namespace RunicAutomation.Tests;

/// <summary>The authority's files: one checksummed journal record per operation, one image per endpoint.</summary>
public sealed class JournalEndpointTests : IDisposable
{
    private const string World = "world-1";
    /// <summary>
    /// A GUID in "N" form keeps each test instance's files apart from other runs and other tests.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "runic-files", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Recursive delete removes every journal and endpoint subfolder the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    private string Dir(string name) => Path.Combine(folder, name);

    /// <summary>
    /// Builds a record whose plan turns chest contents {0} into {payload} with response {9}. Only
    /// Denied results carry the reason "no". Calls such as Record("a", 0) use it only to get a
    /// request key.
    /// </summary>
    private static OperationRecord Record(string id, OperationStatus status, byte payload = 1, string world = World) =>
        new(new OperationRequest(world, "actor", id, "set", new[] { payload }),
            new OperationPlan(new[] { new EndpointChange("chest", new byte[] { 0 }, new byte[] { payload }) }, new byte[] { 9 }),
            new OperationResult(status, status == OperationStatus.Denied ? "no" : "", null));

    private static void Corrupt(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // Flips bit 0x40 of the middle byte, for example index 5 of a 10-byte file, so only a
        // content check can notice the change.
        bytes[bytes.Length / 2] ^= 0x40;
        File.WriteAllBytes(path, bytes);
    }

    [Fact]
    public void JournalReloadsItsRecordsAndKeepsTerminalReceiptsImmutable()
    {
        using (var journal = new FileOperationJournal(Dir("j"), World))
        {
            // Both records start pending, so either may still be resolved once.
            journal.Save(Record("a", OperationStatus.RecoveryPending));
            journal.Save(Record("b", OperationStatus.RecoveryPending));
            // Only a pending record may be resolved; a terminal one takes its identical copy and nothing else.
            journal.Save(Record("a", OperationStatus.Committed));
            // Saving the same committed record a second time is accepted without error.
            journal.Save(Record("a", OperationStatus.Committed));
            Assert.Throws<InvalidOperationException>(() => journal.Save(Record("a", OperationStatus.Denied)));
            // Record b is still pending, but a copy with payload 2 carries a different request and
            // plan, so it may not resolve b.
            Assert.Throws<InvalidOperationException>(() => journal.Save(Record("b", OperationStatus.Committed, payload: 2)));
            // A journal opened for world-1 refuses a record whose request names world-2.
            Assert.Throws<InvalidOperationException>(() => journal.Save(Record("c", OperationStatus.Committed, world: "world-2")));
            // The folder belongs to one open journal.
            Assert.Throws<IOException>(() => new FileOperationJournal(Dir("j"), World));
        }
        // The first journal was disposed, so the folder can be opened again and its records
        // reloaded from disk.
        using (var journal = new FileOperationJournal(Dir("j"), World))
        {
            OperationRecord a = journal.Find(Record("a", 0).Request.Key);
            Assert.Equal(OperationStatus.Committed, a.Result.Status);
            // The plan's response and after image survive the round trip through the file.
            Assert.Equal(new byte[] { 9 }, a.Plan.Response);
            Assert.Equal(new byte[] { 1 }, a.Plan.Changes.Single().After);
            // Only b is still pending, because a was committed before the reopen.
            Assert.Equal(Record("b", 0).Request.Key, journal.Pending().Single().Request.Key);
            // The save of c was refused, so nothing was stored for it.
            Assert.Null(journal.Find(Record("c", 0).Request.Key));
        }
    }

    [Fact]
    public void JournalRefusesACorruptedRenamedOrForeignRecord()
    {
        using (var journal = new FileOperationJournal(Dir("j"), World)) journal.Save(Record("a", OperationStatus.Committed));
        // Each record is stored as one ".operation" file in the journal folder.
        string file = Directory.GetFiles(Dir("j"), "*.operation").Single();
        // The stored record names world-1, so opening the folder as world-2 fails.
        Assert.Throws<InvalidDataException>(() => new FileOperationJournal(Dir("j"), "world-2"));
        // Renaming the file to b's key makes its name disagree with the record inside, and the
        // open fails.
        File.Move(file, Path.Combine(Dir("j"), Record("b", 0).Request.Key + ".operation"));
        Assert.Throws<InvalidDataException>(() => new FileOperationJournal(Dir("j"), World));
        File.Move(Path.Combine(Dir("j"), Record("b", 0).Request.Key + ".operation"), file);
        // These intact bytes are written back after the corruption check.
        byte[] good = File.ReadAllBytes(file);
        Corrupt(file);
        // The checksummed record no longer matches after one bit is flipped.
        Assert.Throws<InvalidDataException>(() => new FileOperationJournal(Dir("j"), World));
        // A refused open leaves the folder free for the next one.
        File.WriteAllBytes(file, good);
        using var reopened = new FileOperationJournal(Dir("j"), World);
        Assert.NotNull(reopened.Find(Record("a", 0).Request.Key));
    }

    [Fact]
    public void ForgetTerminalDeletesOnlyTerminalReceipts()
    {
        using (var journal = new FileOperationJournal(Dir("j"), World))
        {
            // A Denied record is terminal, so it may be forgotten.
            journal.Save(Record("a", OperationStatus.Denied));
            journal.Save(Record("b", OperationStatus.RecoveryPending));
            journal.ForgetTerminal(Record("a", 0).Request.Key);
            // A pending record is not terminal, and forgetting it throws.
            Assert.Throws<InvalidOperationException>(() => journal.ForgetTerminal(Record("b", 0).Request.Key));
            // Forgetting a key that was never saved does not throw.
            journal.ForgetTerminal("unknown");
            Assert.Null(journal.Find(Record("a", 0).Request.Key));
        }
        using (var journal = new FileOperationJournal(Dir("j"), World))
        {
            // The deletion reached the disk, since a fresh journal does not load a.
            Assert.Null(journal.Find(Record("a", 0).Request.Key));
            Assert.NotNull(journal.Find(Record("b", 0).Request.Key));
        }
    }

    [Fact]
    public void EndpointRevisionAdvancesByExactlyOnePerCompareExchange()
    {
        // Endpoints are opened here without a using block, and a second instance on the same
        // folder reads the same file below.
        var endpoints = new FileOperationEndpoints(Dir("e"), World);
        string changed = null;
        // Keeps the name of the last endpoint reported as changed.
        endpoints.Changed = (endpoint, _) => changed = endpoint;
        byte[] first = endpoints.Import("chest", new byte[] { 1 });
        // Import keeps an endpoint that exists.
        Assert.Equal(first, endpoints.Import("chest", new byte[] { 2 }));
        // Next derives the image that follows first, holding inventory {3}.
        byte[] second = FileOperationEndpoints.Next(first, new byte[] { 3 });
        // The stored image still equals first, so the exchange succeeds and raises Changed.
        Assert.True(endpoints.CompareExchange("chest", first, second));
        Assert.Equal("chest", changed);
        // A stale expectation fails; a skipped revision or another identity is refused.
        Assert.False(endpoints.CompareExchange("chest", first, FileOperationEndpoints.Next(first, new byte[] { 4 })));
        // After one exchange the stored revision is 1, so revision 3 skips revision 2. The next
        // two calls use revision 2 but name box or world-2.
        Assert.Throws<InvalidDataException>(() => endpoints.CompareExchange("chest", second, FileOperationEndpoints.Transient(World, "chest", 3, new byte[] { 4 })));
        Assert.Throws<InvalidDataException>(() => endpoints.CompareExchange("chest", second, FileOperationEndpoints.Transient(World, "box", 2, new byte[] { 4 })));
        Assert.Throws<InvalidDataException>(() => endpoints.CompareExchange("chest", second, FileOperationEndpoints.Transient("world-2", "chest", 2, new byte[] { 4 })));
        // A fresh instance reads from disk, so the revision and inventory checks below prove the
        // exchange was saved.
        byte[] stored = new FileOperationEndpoints(Dir("e"), World).Read("chest");
        Assert.Equal(1L, FileOperationEndpoints.Revision(stored));
        Assert.Equal(new byte[] { 3 }, FileOperationEndpoints.Inventory(stored));
    }

    [Fact]
    public void EndpointFileThatIsCorruptedMisplacedOrForeignIsRefused()
    {
        // Three folders each hold one endpoint file. The foreign folder's chest belongs to
        // world-2.
        new FileOperationEndpoints(Dir("chest"), World).Import("chest", new byte[] { 1 });
        new FileOperationEndpoints(Dir("box"), World).Import("box", new byte[] { 2 });
        new FileOperationEndpoints(Dir("foreign"), "world-2").Import("chest", new byte[] { 3 });
        string chest = Directory.GetFiles(Dir("chest")).Single(), box = Directory.GetFiles(Dir("box")).Single();
        // The world-2 chest file is overwritten with world-1's chest image, so reading it as
        // world-2 fails.
        File.Copy(chest, Directory.GetFiles(Dir("foreign")).Single(), true);
        Assert.Throws<InvalidDataException>(() => new FileOperationEndpoints(Dir("foreign"), "world-2").Read("chest"));
        // Box's file sits in the chest folder under its own name, while the chest file itself now
        // holds box's image.
        File.Copy(box, Path.Combine(Dir("chest"), Path.GetFileName(box)));
        File.Copy(box, chest, true);
        Assert.Throws<InvalidDataException>(() => new FileOperationEndpoints(Dir("chest"), World).Read("chest"));
        // One bad file fails a whole enumeration, whatever its prefix.
        Assert.Throws<InvalidDataException>(() => new FileOperationEndpoints(Dir("chest"), World).Enumerate("box"));
        // Once the misplaced chest file is deleted, enumeration succeeds, and Item1 is the
        // endpoint name.
        File.Delete(chest);
        Assert.Equal("box", new FileOperationEndpoints(Dir("chest"), World).Enumerate("b").Single().Item1);
        // The corruption check also applies to a single read.
        Corrupt(Path.Combine(Dir("chest"), Path.GetFileName(box)));
        Assert.Throws<InvalidDataException>(() => new FileOperationEndpoints(Dir("chest"), World).Read("box"));
    }
}
