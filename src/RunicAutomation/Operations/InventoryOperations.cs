/*
 * Keeps one process-wide inventory authority and gives persisted world objects stable origins so
 * their stored inventories can be rebound after loading. SharedOperationHost holds the journal,
 * endpoints, queue, handlers, projections and dirty images as locals captured by the route
 * closures, and every member only casts a route delegate and calls it. Start builds the authority
 * and installs the registered handlers; each Tick recovers and pumps the queue, then hands changed
 * endpoint images to projections whose prefix matches. A Harmony patch on ZDO.Load brackets each
 * record so Loaded can hash its bytes into an origin, and WorldInventoryOrigin's tick later binds
 * stored inventories to the one live object carrying that origin.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RunicAutomation.Operations
{
  /// <summary>
  /// Non-generic boundary around the one inventory authority.  Its routes are kept in
  /// shared state under a versioned key, so every loaded copy of RunicCrafting reaches
  /// the same version-2 contract below.
  /// </summary>
  internal static class SharedOperationHost
  {
    internal const int Protocol = 2;
    /// <summary>
    /// Routes are stored as plain Delegate values, so each cast below must match the registered
    /// delegate type exactly or an InvalidCastException is thrown at the call.
    /// </summary>
    static Dictionary<string, Delegate> Routes =>
      SharedState.Get("operations.host.v2", MakeRoutes);

    /// <summary>
    /// True only between a successful start and the next stop, since queue is assigned last in
    /// start and cleared in stop.
    /// </summary>
    internal static bool Active => ((Func<bool>)Routes["active"])();
    internal static void Start(string world, string directory) =>
      ((Action<string, string>)Routes["start"])(world, directory);
    internal static void Stop() => ((Action)Routes["stop"])();
    internal static void Tick(int frame) => ((Action<int>)Routes["tick"])(frame);
    /// <summary>
    /// The authorizer returns null to allow a request or a reason to refuse it; the planner gets
    /// the actor, the payload and an endpoint reader, and returns changed endpoints with a result
    /// payload, or null for no plan.
    /// </summary>
    internal static void Register(string kind,
      Func<string, byte[], string> authorize,
      Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan) =>
      ((Action<string, Func<string, byte[], string>,
        Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>>>)
       Routes["register"])(kind, authorize, plan);
    internal static byte[] Read(string endpoint) => ((Func<string, byte[]>)Routes["read"])(endpoint);
    internal static byte[] ReadStored(string endpoint) =>
      ((Func<string, byte[]>)Routes["read-stored"])(endpoint);
    internal static Tuple<string, byte[]>[] Enumerate(string prefix) =>
      ((Func<string, Tuple<string, byte[]>[]>)Routes["enumerate"])(prefix);
    internal static byte[] Import(string endpoint, byte[] payload) =>
      ((Func<string, byte[], byte[]>)Routes["import"])(endpoint, payload);
    internal static void RegisterProjection(string prefix, Action<string, byte[]> project) =>
      ((Action<string, Action<string, byte[]>>)Routes["projection"])(prefix, project);
    internal static void RefreshProjection(string endpoint) =>
      ((Action<string>)Routes["refresh"])(endpoint);
    internal static void RegisterQuery(string kind,
      Func<string, byte[], string> authorize,
      Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan)
    {
      // Register must run first because the flag routes index handlers[kind] and would throw for
      // an unknown kind; re-registering later keeps the flag, since only the delegates are
      // replaced.
      Register(kind, authorize, plan);
      ((Action<string>)Routes["query"])(kind);
    }
    internal static void RegisterRevisionGuarded(string kind,
      Func<string, byte[], string> authorize,
      Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan)
    {
      Register(kind, authorize, plan);
      ((Action<string>)Routes["revision-guarded"])(kind);
    }
    internal static void RegisterBackground(string kind,
      Func<string, byte[], string> authorize,
      Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan,
      bool revisionGuarded = false)
    {
      Register(kind, authorize, plan);
      ((Action<string>)Routes["background"])(kind);
      // A background kind is revision-guarded only when asked; the default leaves that flag unset.
      if (revisionGuarded) ((Action<string>)Routes["revision-guarded"])(kind);
    }
    /// <summary>
    /// The result tuple carries the status as an int, a reason and a payload; completed, when
    /// given, receives the same three values once the queue reports a result.
    /// </summary>
    internal static Tuple<int, string, byte[]> Submit(string world, string actor, string id,
      string kind, byte[] payload, Action<int, string, byte[]> completed) =>
      ((Func<string, string, string, string, byte[], Action<int, string, byte[]>, Tuple<int, string, byte[]>>)
       Routes["submit"])(world, actor, id, kind, payload, completed);

    static Dictionary<string, Delegate> MakeRoutes()
    {
      // These locals are the authority's state, captured by all route closures below.
      FileOperationJournal journal = null;
      FileOperationEndpoints endpoints = null;
      OwnerOperationQueue queue = null;
      string currentWorld = null, currentDirectory = null;
      var lastFrame = -1;
      // Handlers and projections outlive stop, so kinds registered once are installed again on
      // every later start.
      var handlers = new Dictionary<string, Handler>();
      var projections = new Dictionary<string, Action<string, byte[]>>();
      // Holds only the latest image per endpoint; a newer change overwrites one not yet projected.
      var dirty = new Dictionary<string, byte[]>();
      var dirtyCursor = 0;
      return new Dictionary<string, Delegate>
      {
        ["active"] = new Func<bool>(() => queue != null),
        ["start"] = new Action<string, string>((world, directory) =>
        {
          // Normalizing makes two spellings of one directory compare equal in the ownership check.
          directory = Path.GetFullPath(directory);
          // A second start for the same world and directory does nothing; any other pair is
          // refused while one is running.
          if (queue != null)
          {
            if (world != currentWorld || directory != currentDirectory)
              throw new InvalidOperationException("Another world already owns the operation authority");
            return;
          }
          // The journal is created before the try so the catch can dispose it; nothing is assigned
          // to the shared state until every step succeeds, so a failed start leaves the host
          // inactive.
          var nextJournal = new FileOperationJournal(Path.Combine(directory, "journal"), world);
          try
          {
            var nextEndpoints = new FileOperationEndpoints(Path.Combine(directory, "inventories"), world);
            nextEndpoints.NativeEndpoint = LiveChestWorld.IsLive;
            nextEndpoints.NativeRead = LiveChestWorld.Cached;
            // Endpoint changes are only recorded here and projected during a later tick.
            nextEndpoints.Changed = (endpoint, image) => dirty[endpoint] = image;
            var nextQueue = new OwnerOperationQueue(world, nextJournal, nextEndpoints, null);
            nextQueue.ApplyNative = r =>
            {
              string nativeUnavailableReason;
              return Tuple.Create(LiveChestWorld.Apply(r, out nativeUnavailableReason), nativeUnavailableReason);
            };
            nextQueue.NativeEndpoint = LiveChestWorld.IsLive;
            nextQueue.NativeRequestContext = LiveChestWorld.RequestContext;
            nextQueue.NativeCompleted = LiveChestWorld.Complete;
            nextQueue.ReportError = error =>
            {
              // A failed authority tick must not disappear from either the user or
              // the diagnostic channel.
              Debug.LogError("Runic inventory authority: " + error);
              MutationGate.Report("operation authority: " + error);
            };
            // Kinds registered before start are installed now; kinds registered afterwards reach
            // the queue through the register route.
            foreach (var route in handlers) nextQueue.Register(route.Key, route.Value);
            currentWorld = world; currentDirectory = directory;
            journal = nextJournal; endpoints = nextEndpoints; queue = nextQueue;
            // Resetting lastFrame lets the first tick after a start run even if it carries the
            // last frame number seen before.
            lastFrame = -1;
          }
          catch
          {
            nextJournal.Dispose();
            throw;
          }
        }),
        ["stop"] = new Action(() => { queue = null; endpoints = null; currentWorld = null;
          // Clearing dirty keeps images from the previous world from being projected into the next
          // one.
          currentDirectory = null; journal?.Dispose(); journal = null;
          lastFrame = -1; dirty.Clear(); }),
        ["tick"] = new Action<int>(frame =>
        {
          // Repeated calls within one frame run the authority only once.
          if (queue == null || frame == lastFrame) return;
          lastFrame = frame;
          queue.Recover(4);
          queue.Pump(8, 8.0);
          // A structure may not be loaded yet; its dirty mark remains until some
          // projection has taken it. Each tick starts past the marks the last one left, so
          // marks that stay cannot hold every tick's places.
          var start = dirty.Count == 0 ? 0 : dirtyCursor % dirty.Count;
          var batch = dirty.Skip(start).Concat(dirty.Take(start)).Take(32).ToArray();
          foreach (var changed in batch)
          {
            // At most 32 marks are handled per tick, from a snapshot so dirty can be changed
            // inside the loop; with 40 projectable marks, 32 go now and the rest on later ticks.
            try
            {
              var projected = false;
              // Every projection whose prefix matches receives the image, not just the first or
              // longest one.
              foreach (var projection in projections)
                if (changed.Key.StartsWith(projection.Key, StringComparison.Ordinal))
                {
                  projection.Value(changed.Key, changed.Value); projected = true;
                }
              // If a later projection throws after an earlier one ran, the mark stays and the
              // earlier projection runs again on a later tick.
              if (projected) dirty.Remove(changed.Key);
            }
            catch (Exception error)
            {
              MutationGate.Report("inventory projection deferred: " + error.Message);
            }
          }
          dirtyCursor = start + batch.Count(changed => dirty.ContainsKey(changed.Key));
        }),
        ["projection"] = new Action<string, Action<string, byte[]>>((prefix, projection) => projections[prefix] = projection),
        ["refresh"] = new Action<string>(endpoint => { var image = endpoints?.Read(endpoint); if (image != null) dirty[endpoint] = image; }),
        ["query"] = new Action<string>(kind => handlers[kind].ReadOnly = true),
        ["revision-guarded"] = new Action<string>(kind => handlers[kind].RevisionGuarded = true),
        ["background"] = new Action<string>(kind => handlers[kind].Background = true),
        ["register"] = new Action<string, Func<string, byte[], string>,
          Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>>>(
          (kind, authorize, plan) =>
        {
          if (string.IsNullOrWhiteSpace(kind) || authorize == null || plan == null)
            throw new ArgumentException("Invalid operation handler");
          // Re-registration swaps only the delegates on the Handler the queue already holds,
          // keeping its flags and avoiding a second queue registration.
          if (handlers.TryGetValue(kind, out var installed)) { installed.Authorizer = authorize; installed.Planner = plan; return; }
          var handler = new Handler { Authorizer = authorize, Planner = plan };
          handlers.Add(kind, handler); queue?.Register(kind, handler);
        }),
        ["read"] = new Func<string, byte[]>(endpoint => endpoints?.Read(endpoint)),
        ["read-stored"] = new Func<string, byte[]>(endpoint => endpoints?.ReadStored(endpoint)),
        ["enumerate"] = new Func<string, Tuple<string, byte[]>[]>(prefix => endpoints?.Enumerate(prefix)
          ?? Array.Empty<Tuple<string, byte[]>>()),
        ["import"] = new Func<string, byte[], byte[]>((endpoint, payload) =>
          endpoints?.Import(endpoint, payload)
          ?? throw new InvalidOperationException("Authority is not started")),
        ["submit"] = new Func<string, string, string, string, byte[], Action<int, string, byte[]>,
          Tuple<int, string, byte[]>>((world, actor, id, kind, payload, completed) =>
        {
          // Before start, submissions get a retryable status with a reason instead of an
          // exception.
          if (queue == null) return Tuple.Create((int)OperationStatus.Retryable, "authority-not-started", Array.Empty<byte>());
          var result = queue.Submit(new OperationRequest(world, actor, id, kind, payload),
            completed == null ? null : new Action<OperationResult>(r => completed((int)r.Status, r.Reason, r.Payload)));
          return Tuple.Create((int)result.Status, result.Reason, result.Payload);
        })
      };
    }

    /// <summary>
    /// One mutable object serves all handler interfaces, with the flags set after construction by
    /// the flag routes.
    /// </summary>
    sealed class Handler : IOwnerOperationHandler, IReadOnlyOperationHandler,
      IRevisionGuardedOperationHandler, IBackgroundOperationHandler
    {
      internal Func<string, byte[], string> Authorizer;
      internal Func<string, byte[], Func<string, byte[]>, Tuple<Tuple<string, byte[], byte[]>[], byte[]>> Planner;
      public bool ReadOnly { get; set; }
      public bool RevisionGuarded { get; set; }
      public bool Background { get; set; }
      public bool Authorize(OperationRequest request, out string reason)
      {
        // A null reason from the authorizer means the request is allowed.
        reason = Authorizer(request.Actor, request.Payload); return reason == null;
      }
      public OperationPlan Plan(OperationRequest request, IOperationEndpoints endpoints)
      {
        // The planner reads endpoints through the queue-supplied endpoints object and its tuples
        // are wrapped as EndpointChange values in order.
        var plan = Planner(request.Actor, request.Payload, endpoints.Read);
        return plan == null ? null : new OperationPlan(plan.Item1.Select(x => new EndpointChange(x.Item1, x.Item2, x.Item3)), plan.Item2, true);
      }
    }
  }

  /// <summary>
  /// Durable origin of an inventory-bearing object in the world, stored on its ZDO.
  /// Stored inventories name this origin so they can be rebound to their object
  /// once the world has loaded.
  /// </summary>
  internal static class WorldInventoryOrigin
  {
    internal const string Key = "runic.inventory.world-origin.v2";
    /// <summary>
    /// Reflection reaches ZPackage's private reader so the underlying stream position can be read
    /// and moved.
    /// </summary>
    static readonly FieldInfo Reader = AccessTools.Field(typeof(ZPackage), "m_reader");
    static Dictionary<string, Delegate> Routes => SharedState.Get("operations.origins.v2",
      () => new Origins().Routes());

    /// <summary>
    /// Returns the existing origin, or assigns a new 32-digit GUID; only origins of this form are
    /// later passed to missing-object recovery.
    /// </summary>
    internal static string Ensure(ZDO zdo)
    {
      var current = zdo.GetString(Key, "");
      if (current.Length == 0) zdo.Set(Key, current = Guid.NewGuid().ToString("N"));
      return current;
    }
    /// <summary>
    /// The identity function maps stored inventory bytes to origin, prefab hash and position;
    /// restore binds one to a live ZDO; recoverMissing is optional.
    /// </summary>
    internal static void Register(string prefix, Func<byte[], Tuple<string, int, Vector3>> identity,
      Action<ZDO, string, byte[]> restore, Action<string, byte[]> recoverMissing = null) =>
      ((Action<string, Func<byte[], Tuple<string, int, Vector3>>, Action<ZDO, string, byte[]>,
        Action<string, byte[]>>)Routes["register"])(prefix, identity, restore, recoverMissing);
    internal static void Tick() => ((Action)Routes["tick"])();
    /// <summary>
    /// Emptying the restored set lets every prefix be matched again on the next tick.
    /// </summary>
    internal static void Clear() => ((Action)Routes["clear"])();

    /// <summary>Absolute byte offset immediately before this ZDO record is parsed.</summary>
    internal static long ReadPosition(ZPackage package) =>
      ((BinaryReader)Reader.GetValue(package)).BaseStream.Position;

    /// <summary>
    /// On the server, give a loaded inventory-bearing object without an origin one
    /// derived from its position and the bytes of its persisted record.
    /// </summary>
    internal static void Loaded(ZDO zdo, ZPackage package, long start)
    {
      // Runs only on the server with the network installed, and never replaces an origin the ZDO
      // already has.
      if (!InventoryOperationNetwork.Installed || ZNet.instance == null || !ZNet.instance.IsServer() ||
        zdo.GetString(Key, "").Length != 0) return;
      // Only prefabs carrying one of these components receive an origin.
      var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
      if (prefab == null || (prefab.GetComponent<Container>() == null &&
          prefab.GetComponent<CraftingStation>() == null &&
          prefab.GetComponent<Smelter>() == null && prefab.GetComponent<CookingStation>() == null &&
          prefab.GetComponent<Fermenter>() == null && prefab.GetComponent<Fireplace>() == null &&
          prefab.GetComponent<Beehive>() == null && prefab.GetComponent<ItemDrop>() == null)) return;
      // Called from the postfix, so the current position marks the end of the record whose start
      // the prefix captured.
      var end = ReadPosition(package);
      var stream = (Reader.GetValue(package) as BinaryReader)?.BaseStream;
      if (stream == null || start < 0 || end <= start ||
        end > stream.Length)
        throw new InvalidDataException("Cannot identify the persisted inventory world record");
      // We are still inside the same synchronous package operation; the stream
      // position is restored before this method returns.
      var image = new byte[checked((int)(end - start))];
      var oldPosition = stream.Position;
      try
      {
        stream.Position = start;
        // Stream.Read may return fewer bytes than asked, so reading loops until the whole record
        // is copied.
        for (int offset = 0; offset < image.Length;)
        {
          var read = stream.Read(image, offset, image.Length - offset);
          if (read == 0) throw new EndOfStreamException("Truncated persisted inventory record");
          offset += read;
        }
      }
      finally { stream.Position = oldPosition; }
      // The origin is 64 lowercase hex digits from SHA-256 over position and record bytes, so it
      // never parses as a 32-digit GUID and is never sent to missing-object recovery.
      using (var sha = SHA256.Create())
      {
        var identity = new ZPackage(); identity.Write(zdo.GetPosition()); identity.Write(image);
        var generated = BitConverter.ToString(sha.ComputeHash(identity.GetArray())).Replace("-", "").ToLowerInvariant();
        zdo.Set(Key, generated);
      }
    }
    sealed class Origins
    {
      readonly Dictionary<string, Tuple<Func<byte[], Tuple<string, int, Vector3>>,
        Action<ZDO, string, byte[]>, Action<string, byte[]>>> handlers =
        new Dictionary<string, Tuple<Func<byte[], Tuple<string, int, Vector3>>,
          Action<ZDO, string, byte[]>, Action<string, byte[]>>>();
      /// <summary>
      /// Prefixes already matched this session; each is processed once until Clear.
      /// </summary>
      readonly HashSet<string> restored = new HashSet<string>();
      internal Dictionary<string, Delegate> Routes() => new Dictionary<string, Delegate>
      {
        ["register"] = new Action<string, Func<byte[], Tuple<string, int, Vector3>>,
          Action<ZDO, string, byte[]>, Action<string, byte[]>>((prefix, identity, restore, missing) =>
            handlers[prefix] = Tuple.Create(identity, restore, missing)),
        ["clear"] = new Action(() => restored.Clear()),
        ["tick"] = new Action(() =>
        {
          // Matching waits until the network is ready, the authority is running and this is the
          // server.
          if (!InventoryOperationNetwork.Ready || !SharedOperationHost.Active || ZNet.instance == null ||
            !ZNet.instance.IsServer()) return;
          // The snapshot is needed because restored is changed inside the loop.
          foreach (var handler in handlers.Where(h => !restored.Contains(h.Key)).ToArray())
          {
            var candidates = SharedOperationHost.Enumerate(handler.Key)
              .Select(r => Tuple.Create(r, handler.Value.Item1(FileOperationEndpoints.Inventory(r.Item2))))
              .ToArray();
            // Counts cover only non-empty origins, so the empty check must come before the lookup
            // on the next line.
            var counts = candidates.Where(r => !string.IsNullOrEmpty(r.Item2.Item1))
              .GroupBy(r => r.Item2.Item1).ToDictionary(g => g.Key, g => g.Count());
            foreach (var candidate in candidates)
            {
              var identity = candidate.Item2;
              // Several stored inventories naming one origin are ambiguous; none is bound.
              if (string.IsNullOrEmpty(identity.Item1) || counts[identity.Item1] != 1) continue;
              // Only objects within 1 unit of the stored position with the same prefab and origin
              // count; taking two is enough to tell one match from several.
              var live = NetworkInventoryAccess.Nearby(identity.Item3, 1f)
                .Where(z => z.GetPrefab() == identity.Item2 && z.GetString(Key, "") == identity.Item1)
                .Take(2).ToArray();
              // Two or more live matches bind nothing and do not trigger recovery either.
              if (live.Length == 1)
                handler.Value.Item2(live[0], candidate.Item1.Item1, candidate.Item1.Item2);
              // An origin issued as a GUID whose object is absent goes to missing-object recovery.
              else if (live.Length == 0 && Guid.TryParseExact(identity.Item1, "N", out _))
                handler.Value.Item3?.Invoke(candidate.Item1.Item1, candidate.Item1.Item2);
            }
            // The prefix is marked done even when some inventories stayed unbound, so they are not
            // retried until Clear; an exception above leaves it unmarked.
            restored.Add(handler.Key);
          }
        })
      };
    }
  }

  /// <summary>Captures the package position before each ZDO load so its record can be identified afterwards.</summary>
  [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
  static class CapturePersistedInventoryOrigin
  {
    /// <summary>
    /// The position before Load parses anything is handed to the postfix through __state.
    /// </summary>
    static void Prefix(ZPackage pkg, out long __state) => __state = WorldInventoryOrigin.ReadPosition(pkg);
    /// <summary>
    /// Loaded then copies the bytes between this start and the position after loading.
    /// </summary>
    static void Postfix(ZDO __instance, ZPackage pkg, long __state) => WorldInventoryOrigin.Loaded(__instance, pkg, __state);
  }
}
