/*
 * Persists operation records in a directory, one file per request key, and keeps an in-memory
 * dictionary of them for lookups. While the object lives, an authority.lock file held with
 * FileShare.None keeps other instances from claiming the same directory. The constructor loads and
 * verifies every record before Find, Pending, Save or ForgetTerminal can be used. Save accepts new
 * records and updates to RecoveryPending ones, while Committed or Denied records may only be saved
 * again byte-identical. Records use a schema-versioned binary encoding with a trailing SHA-256.
 * DurableReplace swaps a fully written temporary file into place and is also used by
 * FileOperationEndpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RunicAutomation.Operations;

internal sealed class FileOperationJournal : IOperationJournal, ICompactOperationJournal
  , IDisposable {
  /// <summary>
  /// Schema 2 adds the Native flag right after the schema number; Decode still accepts schema 1
  /// files and treats them as not native.
  /// </summary>
  private const int Schema = 2;
  private const int MaximumFile = 64 * 1024 * 1024;
  private readonly string directory, world;
  /// <summary>
  /// Held open for the object's lifetime and released only by Dispose.
  /// </summary>
  private readonly FileStream ownership;
  private readonly Dictionary<string, OperationRecord> records = new();

  public FileOperationJournal(string directory, string world) {
    this.directory = Path.GetFullPath(directory);
    this.world = world; Directory.CreateDirectory(this.directory);
    // One exclusive lock file authorizes this directory even before its first record.
    ownership = new FileStream(Path.Combine(this.directory, "authority.lock"),
      FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    // Any unreadable, corrupt or mismatched record aborts construction; the catch releases the
    // lock so a failed load does not leave the directory claimed.
    try { foreach (var path in Directory.EnumerateFiles(this.directory, "*.operation")) {
      var record = Decode(ReadBounded(path));
      // The file name must equal the record's key, because Save and ForgetTerminal locate files by
      // key.
      if (record.Request.World != world ||
        Path.GetFileNameWithoutExtension(path) != record.Request.Key)
        throw new InvalidDataException("Operation journal identity mismatch");
      records.Add(record.Request.Key, record); } }
    catch { ownership.Dispose(); throw; }
  }

  public OperationRecord Find(string key) => records.TryGetValue(key, out var record) ? record : null;
  /// <summary>
  /// ToArray takes a snapshot, so callers can Save or ForgetTerminal while iterating over the
  /// result.
  /// </summary>
  public IEnumerable<OperationRecord> Pending() =>
    records.Values.Where(x => x.Result.Status == OperationStatus.RecoveryPending).ToArray();
  public void ForgetTerminal(string key) {
    // An unknown key is a no-op. Pending records must be resolved through Save before they can be
    // discarded.
    if (!records.TryGetValue(key, out var record)) return;
    if (record.Result.Status == OperationStatus.RecoveryPending)
      throw new InvalidOperationException("Cannot discard a recovery record");
    File.Delete(Path.Combine(directory, key + ".operation")); records.Remove(key);
  }
  public void Save(OperationRecord record) {
    if (record.Request.World != world) throw new InvalidOperationException("Wrong world");
    // The same key with a different fingerprint is always refused. If the existing record is
    // terminal, an identical re-save returns without writing, and any difference throws.
    if (records.TryGetValue(record.Request.Key, out var existing)) {
      if (existing.Request.Fingerprint != record.Request.Fingerprint)
        throw new InvalidOperationException("Reused request id");
      // Terminal receipts are an immutable, exactly-once history. Resolving a
      // recovery record may update only that single previously pending receipt.
      if (existing.Result.Status != OperationStatus.RecoveryPending) {
        if (!OwnerOperationQueue.Same(Encode(existing), Encode(record)))
          throw new InvalidOperationException("Terminal receipt is immutable");
        return;
      }
    }
    // The disk write comes first, so if it throws, the dictionary still holds the previous record.
    DurableReplace(Path.Combine(directory, record.Request.Key + ".operation"), Encode(record));
    records[record.Request.Key] = record;
  }

  internal static void DurableReplace(string destination, byte[] data) {
    // A random suffix plus CreateNew gives each write its own temporary file, so concurrent
    // writers never share one.
    var pending = destination + "." + Guid.NewGuid().ToString("N") + ".pending";
    try {
      // Write-through puts the data on disk before the swap, so a crash leaves no torn record.
      using (var stream = new FileStream(pending, FileMode.CreateNew,
        FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        stream.Write(data, 0, data.Length);
      // File.Replace is used when the destination exists and File.Move otherwise; either way the
      // pending file is consumed, and the finally only removes one left behind by a failure.
      if (File.Exists(destination)) File.Replace(pending, destination, null);
      else File.Move(pending, destination);
    } finally { if (File.Exists(pending)) File.Delete(pending); }
  }

  private static byte[] ReadBounded(string path) {
    // The size is checked before reading, so an oversized file is rejected without loading it.
    if (new FileInfo(path).Length > MaximumFile)
      throw new InvalidDataException("Journal record too large");
    return File.ReadAllBytes(path);
  }

  private static byte[] Encode(OperationRecord record) {
    using var stream = new MemoryStream();
    // The field order here must match Decode exactly; byte arrays go through Write as an Int32
    // length followed by the bytes.
    using (var w = new BinaryWriter(stream, Encoding.UTF8, true)) {
      w.Write(Schema); w.Write(record.Plan.Native);
      w.Write(record.Request.World); w.Write(record.Request.Actor);
      w.Write(record.Request.Id); w.Write(record.Request.Kind);
      Write(w, record.Request.Payload); w.Write((int)record.Result.Status);
      w.Write(record.Result.Reason); Write(w, record.Result.Payload);
      Write(w, record.Plan.Response); w.Write(record.Plan.Changes.Count);
      foreach (var change in record.Plan.Changes) { w.Write(change.Endpoint);
        Write(w, change.Before); Write(w, change.After); }
    }
    // Capping the body at MaximumFile minus 32 keeps the file, hash included, within the limit
    // ReadBounded enforces.
    if (stream.Length > MaximumFile - 32)
      throw new InvalidDataException("Journal record too large");
    using var sha = SHA256.Create();
    var payload = stream.ToArray(); stream.Write(sha.ComputeHash(payload), 0, 32);
    return stream.ToArray();
  }

  private static OperationRecord Decode(byte[] data) {
    // 36 bytes is the smallest possible file: a 4-byte schema number plus the 32-byte hash.
    if (data.Length < 36) throw new InvalidDataException("Truncated journal");
    using var sha = SHA256.Create();
    if (!sha.ComputeHash(data, 0, data.Length - 32).SequenceEqual(data.Skip(data.Length - 32)))
      throw new InvalidDataException("Journal checksum mismatch");
    using var stream = new MemoryStream(data, 0, data.Length - 32, false);
    using var r = new BinaryReader(stream, Encoding.UTF8);
    var schema = r.ReadInt32();
    if (schema < 1 || schema > Schema)
      throw new InvalidDataException("Unsupported journal schema");
    // For schema 1 the short-circuit skips ReadBoolean, so no flag byte is consumed.
    var native = schema >= 2 && r.ReadBoolean();
    // The strings are read in the order Encode writes them: world, actor, id and kind, followed by
    // the length-prefixed payload.
    var request = new OperationRequest(r.ReadString(), r.ReadString(),
      r.ReadString(), r.ReadString(), Read(r, 64 * 1024));
    var status = (OperationStatus)r.ReadInt32();
    if (status != OperationStatus.Committed && status != OperationStatus.Denied &&
      status != OperationStatus.RecoveryPending)
      throw new InvalidDataException("Invalid receipt status");
    var reason = r.ReadString(); if (reason.Length > 4096)
      throw new InvalidDataException("Invalid receipt reason");
    var result = new OperationResult(status, reason, Read(r, 64 * 1024));
    var response = Read(r, 64 * 1024); var count = r.ReadInt32();
    // Caps the change list at 128 entries, each with before and after images of up to 4 MiB.
    if (count < 0 || count > 128) throw new InvalidDataException("Invalid endpoint count");
    var changes = new List<EndpointChange>();
    for (var i = 0; i < count; i++) changes.Add(new EndpointChange(r.ReadString(),
      Read(r, 4 * 1024 * 1024), Read(r, 4 * 1024 * 1024)));
    // Leftover bytes before the hash mean the record does not match this layout, so it is
    // rejected.
    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing journal data");
    return new OperationRecord(request, new OperationPlan(changes, response, native), result);
  }

  private static void Write(BinaryWriter writer, byte[] bytes) {
    writer.Write(bytes.Length); writer.Write(bytes);
  }

  private static byte[] Read(BinaryReader reader, int maximum) {
    var count = reader.ReadInt32();
    if (count < 0 || count > maximum) throw new InvalidDataException("Invalid payload length");
    var bytes = reader.ReadBytes(count);
    // BinaryReader.ReadBytes returns fewer bytes at the end of the stream, so this turns a
    // truncated field into an error.
    if (bytes.Length != count) throw new EndOfStreamException();
    return bytes;
  }
  public void Dispose() => ownership.Dispose();
}
