/*
 * Stores one inventory image per endpoint as a file in a directory, named from a hash of the world
 * and endpoint. Each image is a binary record (schema 1, world, endpoint, revision, inventory
 * bytes) followed by the SHA-256 of those bytes. Reads go through NativeRead when NativeEndpoint
 * claims the endpoint; otherwise they come from an in-memory cache, which is filled from disk
 * after the stored identity is checked. Import creates revision 0 only when no image exists yet.
 * CompareExchange replaces an image only when the caller's expected image matches the current one
 * and the replacement is exactly one revision later, as Next produces; it then reports the new
 * image through Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RunicAutomation.Operations;

internal sealed class FileOperationEndpoints : IOperationEndpoints {
  private readonly string directory, world;
  /// <summary>
  /// Cached images are never handed out directly: every path that reads or fills this cache returns
  /// or stores a clone, so callers cannot alter cached bytes.
  /// </summary>
  private readonly Dictionary<string, byte[]> cache = new();
  /// <summary>
  /// These hooks default to no-ops so they can be invoked without null checks; Changed receives its
  /// own copy of the new image.
  /// </summary>
  internal Action<string, byte[]> Changed = (_, __) => { };
  internal Func<string, bool> NativeEndpoint = _ => false;
  internal Func<string, byte[]> NativeRead = _ => null;

  public FileOperationEndpoints(string directory, string world) {
    this.directory = Path.GetFullPath(directory);
    this.world = world ?? throw new ArgumentNullException(nameof(world));
    // The directory is created up front so later writes and enumeration do not fail on a missing
    // folder.
    Directory.CreateDirectory(this.directory);
  }

  public byte[] Import(string endpoint, byte[] inventory) {
    // An existing image is returned unchanged even when the inventory passed in differs, so a
    // repeated import does not overwrite stored state.
    var existing = Read(endpoint); if (existing != null) return existing;
    var image = Image(world, endpoint, 0, inventory);
    FileOperationJournal.DurableReplace(PathFor(endpoint), image);
    cache[endpoint] = image; return (byte[])image.Clone();
  }

  public byte[] Read(string endpoint) =>
    NativeEndpoint(endpoint) ? NativeRead(endpoint) : ReadStored(endpoint);

  internal byte[] ReadStored(string endpoint) {
    if (cache.TryGetValue(endpoint, out var cached)) return (byte[])cached.Clone();
    var path = PathFor(endpoint); if (!File.Exists(path)) return null;
    // This 4 MiB cap is the same maximum image size that Parse enforces, and it is checked before
    // the file is read into memory.
    if (new FileInfo(path).Length > 4L * 1024 * 1024)
      throw new InvalidDataException("Endpoint too large");
    var image = File.ReadAllBytes(path); Parse(image, out var storedWorld, out var storedEndpoint,
      out _, out _);
    // This rejects a file whose content names a different world or endpoint than the one its
    // hashed file name was derived from.
    if (world != storedWorld || endpoint != storedEndpoint) throw new InvalidDataException("Endpoint identity mismatch");
    cache[endpoint] = image; return (byte[])image.Clone();
  }

  public bool CompareExchange(string endpoint, byte[] expected, byte[] replacement) {
    // A mismatch against the current image returns false without writing, so a caller holding a
    // stale image must read again and retry.
    var exact = Read(endpoint); if (!OwnerOperationQueue.Same(exact, expected)) return false;
    Parse(expected, out var expectedWorld, out var expectedEndpoint, out var expectedRevision,
      out _);
    Parse(replacement, out var replacementWorld, out var replacementEndpoint,
      out var replacementRevision, out _);
    // The replacement must keep the same identity and advance the revision by exactly one;
    // long.MaxValue is refused so expectedRevision + 1 cannot overflow.
    if (expectedWorld != world || replacementWorld != world || expectedEndpoint != endpoint ||
      replacementEndpoint != endpoint || expectedRevision == long.MaxValue ||
      replacementRevision != expectedRevision + 1) throw new InvalidDataException("Invalid endpoint revision or identity");
    // The disk write happens before the cache update and the Changed callback, so a failed write
    // leaves both untouched.
    FileOperationJournal.DurableReplace(PathFor(endpoint), replacement);
    cache[endpoint] = (byte[])replacement.Clone();
    Changed(endpoint, (byte[])replacement.Clone()); return true;
  }

  /// <summary>
  /// Reads every stored file directly from disk, bypassing the cache, and refreshes the cache with
  /// each image it returns.
  /// </summary>
  internal Tuple<string, byte[]>[] Enumerate(string prefix) {
    var images = new List<Tuple<string, byte[]>>();
    foreach (var path in Directory.EnumerateFiles(directory, "*.inventory")) {
      if (new FileInfo(path).Length > 4L * 1024 * 1024)
        throw new InvalidDataException("Endpoint too large");
      var image = File.ReadAllBytes(path);
      Parse(image, out var storedWorld, out var endpoint, out _, out _);
      // A file must sit at the name derived from its own world and endpoint. Every file is
      // validated before the prefix filter runs, so one bad file fails the whole enumeration.
      if (storedWorld != world || !string.Equals(path, PathFor(endpoint),
        StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Endpoint identity mismatch");
      // The prefix match is ordinal, and an empty prefix matches every endpoint.
      if (!endpoint.StartsWith(prefix, StringComparison.Ordinal)) continue;
      cache[endpoint] = image;
      images.Add(Tuple.Create(endpoint, (byte[])image.Clone()));
    }
    return images.ToArray();
  }

  public static byte[] Next(byte[] image, byte[] inventory) {
    Parse(image, out var world, out var endpoint, out var revision, out _);
    // For example, an image at revision 4 yields revision 5, which CompareExchange accepts against
    // an expected revision of 4. The checked addition throws at long.MaxValue.
    return Image(world, endpoint, checked(revision + 1), inventory);
  }

  /// <summary>
  /// Builds an image at any revision without storing or caching it.
  /// </summary>
  internal static byte[] Transient(string world, string endpoint, long revision, byte[] inventory) =>
    Image(world, endpoint, revision, inventory);

  public static byte[] Inventory(byte[] image) { Parse(image, out _, out _, out _, out var inventory); return inventory; }
  public static long Revision(byte[] image) { Parse(image, out _, out _, out var revision, out _); return revision; }

  private string PathFor(string endpoint) {
    // The 256-character limit matches the identity limit that Parse enforces.
    if (string.IsNullOrWhiteSpace(endpoint) || endpoint.Length > 256)
      throw new ArgumentException("Invalid endpoint");
    return Path.Combine(directory,
      OperationRequest.Hash(world + "\n" + endpoint) + ".inventory");
  }

  private static byte[] Image(string world, string endpoint, long revision,
    byte[] inventory) {
    // The inventory may take up to 4 MiB minus 4096 bytes, leaving room for the header and the
    // 32-byte hash within Parse's 4 MiB image limit.
    if (inventory == null || inventory.Length > 4 * 1024 * 1024 - 4096)
      throw new ArgumentException("Invalid inventory size");
    using var stream = new MemoryStream();
    // leaveOpen keeps the stream usable after the writer is disposed, which flushes the header and
    // payload into it.
    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
      writer.Write(1); writer.Write(world); writer.Write(endpoint); writer.Write(revision);
      writer.Write(inventory.Length); writer.Write(inventory);
    }
    using var sha = SHA256.Create(); var payload = stream.ToArray();
    // The hash covers every byte written before it and is appended as the final 32 bytes, the
    // layout Parse verifies.
    stream.Write(sha.ComputeHash(payload), 0, 32);
    return stream.ToArray();
  }

  private static void Parse(byte[] image, out string world, out string endpoint,
    out long revision, out byte[] inventory) {
    // The length check runs before any hashing, so the 32-byte trailer slice below always falls
    // inside the array.
    if (image == null || image.Length < 48 || image.Length > 4L * 1024 * 1024)
      throw new InvalidDataException("Invalid endpoint image");
    using var sha = SHA256.Create();
    if (!sha.ComputeHash(image, 0, image.Length - 32).SequenceEqual(
      image.Skip(image.Length - 32))) throw new InvalidDataException(
      "Endpoint checksum mismatch");
    using var stream = new MemoryStream(image, 0, image.Length - 32, false);
    using var reader = new BinaryReader(stream, Encoding.UTF8);
    if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported endpoint schema");
    world = reader.ReadString(); endpoint = reader.ReadString();
    revision = reader.ReadInt64();
    if (world.Length > 256 || endpoint.Length > 256 || revision < 0)
      throw new InvalidDataException("Invalid endpoint identity");
    int length = reader.ReadInt32();
    // The declared length must equal exactly the bytes left before the hash, so trailing data is
    // rejected.
    if (length < 0 || length != stream.Length - stream.Position)
      throw new InvalidDataException("Invalid endpoint payload");
    inventory = reader.ReadBytes(length);
  }
}
