using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using SelfSortingStorage.Cupboard;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SelfSortingStoragePLUS.StandIns
{
    // Shows a Smart Cupboard's stored items through non-grabbable stand-ins.
    //
    //   - The host keeps every unit as data (SmartMemory), like SSS.
    //   - A real, networked item is lent out only for a slot somebody aims at, one that can't be
    //     shown as a stand-in, one whose pose still has to be measured, or while the ship is in
    //     orbit for the save; otherwise it is despawned again.
    //   - Every stored unit is shown by a stand-in (see `StandIn`) with a quantity counter.
    internal static class StandInSystem
    {
        const float AimDistance = 5f;
        /// <summary>
        /// ClientHover resends a held aim this often, which keeps the host's AimInfo younger than
        /// AimStaleSeconds (3 s) so the lease does not expire while a player keeps looking.
        /// </summary>
        const float AimHeartbeatSeconds = 1f;
        const float HandoverTimeoutSeconds = 2.5f;
        const float PendingTimeoutSeconds = 5f;
        const float AimMargin = 0.03f;
        /// <summary>
        /// Minimum gap between two swaps, checked on the client in RequestSwap and again per
        /// cupboard on the host in HandleSwap.
        /// </summary>
        const float SwapCooldownSeconds = 0.5f;
        /// <summary>
        /// Margin in metres added on every side of the slot rectangle in TryGetFrontRegion, so
        /// items that reach past the outermost place positions still count as the front.
        /// </summary>
        const float FrontMargin = 0.4f;
        /// <summary>
        /// Named-message identifiers; handlers are registered under these names in EnsureNet, so
        /// host and clients must use identical strings.
        /// </summary>
        const string StateMessage = "SSSPLUS.StandIn.State";
        const string HelloMessage = "SSSPLUS.StandIn.Hello";
        const string AimMessage = "SSSPLUS.StandIn.Aim";
        const string SwapMessage = "SSSPLUS.StandIn.Swap";
        const string PoseMessage = "SSSPLUS.StandIn.Pose";
        /// <summary>
        /// Separators for pose payloads. They differ from '|' and ',', which appear inside records
        /// (the "slot|id" key and comma-separated transform values), so splitting on them never
        /// cuts a record apart.
        /// </summary>
        const char RecordSeparator = '\u001E';
        const char FieldSeparator = '\u001F';
        /// <summary>
        /// After this many seconds of lending an item for measurement without success,
        /// WantsCalibrationLend records the key as given up and the calculated pose is kept.
        /// </summary>
        const float CalibrationGiveUpSeconds = 8f;
        /// <summary>
        /// An aim report older than this no longer keeps a real item lent and is pruned on the next
        /// reconcile.
        /// </summary>
        const float AimStaleSeconds = 3f;
        /// <summary>
        /// Interval between full publishes of slot state on the host; lending and despawning still
        /// run every frame.
        /// </summary>
        const float ReconcileSeconds = 0.2f;
        /// <summary>
        /// ApplySlot plays no drop sound during this many seconds after a Cup is created, so the
        /// initial snapshot of a full cupboard does not play a sound for every slot.
        /// </summary>
        const float QuietSecondsAfterSpawn = 6f;
        /// <summary>
        /// A stored pose is used only while the place's rotation relative to the ship is within
        /// this angle of the rotation it was measured under.
        /// </summary>
        const float ParentRotationToleranceDegrees = 10f;
        /// <summary>
        /// Length of the window after a load during which nothing is despawned, only aimed slots
        /// are lent, and the loose-duplicate cleanup is held back.
        /// </summary>
        const float LoadGraceSeconds = 3.5f;
        const float TextFontSize = 1.5f;
        const float TextRectHeight = 0.6f;
        const float TextAboveQuantity = 0.1f;
        const float TextBoxDepth = 0.12f;
        const float TextBoxPadding = 0.04f;

        /// <summary>
        /// Game HUD methods found by reflection on first use in ResolveTipMethods; any of them may
        /// stay null.
        /// </summary>
        static MethodInfo ShowTipsMethod;
        static MethodInfo ClearTipsMethod;
        static MethodInfo ItemTipsMethod;
        static bool ResolvedTips;
        /// <summary>
        /// Client-side swap cooldown. It is static, so the cooldown is shared by every cupboard.
        /// </summary>
        static float NextSwapAllowed;

        /// <summary>
        /// True only inside TryMaterialize around the reflected SpawnItem call; SpawnItemPrefix
        /// lets the original run only then.
        /// </summary>
        static bool Materializing;
        /// <summary>
        /// Storage-mod methods resolved once in TryPatch. SpawnItem and Effects.GetItem are
        /// required; the others are optional and checked for null where used.
        /// </summary>
        static MethodInfo SpawnItemMethod;
        static MethodInfo GetItemMethod;
        static MethodInfo ShouldRescaleMethod;
        static MethodInfo UpdateNetworkQuantityMethod;
        static Type EffectsClass;
        /// <summary>
        /// Earliest time TryFillSssItemCache may try again, which limits the reflective fill to
        /// once every 5 seconds.
        /// </summary>
        static float NextCacheFill;
        /// <summary>
        /// Cached storage-mod config object. GetSssConfig returns the cache only when it is
        /// non-null, so a null lookup is retried on the next call.
        /// </summary>
        static object SssConfigInstance;
        static bool ResolvedSssConfig;
        /// <summary>
        /// The cupboard whose Update postfix ran most recently, and its Cup. Network handlers,
        /// swaps, the save and sweep patches and RebuildStandIn all act on this pair rather than on
        /// a cupboard passed to them.
        /// </summary>
        static SmartCupboard CurrentCupboard;
        static Cup CurrentCup;
        /// <summary>
        /// The cupboard whose scrap was exposed by the last team wipe; WipePostfix resolves against
        /// it and then clears it.
        /// </summary>
        static SmartCupboard ExposedCupboard;
        /// <summary>
        /// Set by LoadPostfix. The grace flag is cleared by EndLoadGrace after LoadGraceSeconds;
        /// the cleanup flag is consumed by ServerTick once the grace is over.
        /// </summary>
        static bool LoadGraceActive;
        static bool LoadCleanupPending;
        static bool patchOwnersLogged;

        /// <summary>
        /// First of two calibration samples per slot. TryCalibrate accepts a pose only when the
        /// next sample matches this one, then removes it.
        /// </summary>
        static readonly Dictionary<int, (Quaternion rotation, Vector3 position, Vector3 scale)> LastCalibrationSample = new Dictionary<int, (Quaternion rotation, Vector3 position, Vector3 scale)>();
        /// <summary>
        /// One Cup per cupboard. The weak table lets the Cup go when the cupboard object is
        /// collected, without an explicit removal.
        /// </summary>
        static readonly ConditionalWeakTable<SmartCupboard, Cup> Cups = new ConditionalWeakTable<SmartCupboard, Cup>();
        /// <summary>
        /// Slot states received before any Cup exists; GetCup moves them into the first Cup it
        /// creates.
        /// </summary>
        static readonly Dictionary<int, SlotState> PendingStates = new Dictionary<int, SlotState>();
        static readonly Dictionary<string, bool> NeedsRealCache = new Dictionary<string, bool>();
        /// <summary>
        /// Measured poses keyed by PoseKey ("slot|id"), with the parent rotation stored relative to
        /// the ship. Cleared when a new Cup is made and on load.
        /// </summary>
        static readonly Dictionary<string, PoseOverride> PoseOverrides = new Dictionary<string, PoseOverride>();
        /// <summary>
        /// Time of the last logged error; Update and reorder failures are logged at most once every
        /// 10 seconds.
        /// </summary>
        static float LastErrorLog = -100f;
        /// <summary>
        /// Scrap spawned out of the cupboard during a team wipe, grouped by slot, between
        /// SweepPrefix and WipePostfix.
        /// </summary>
        static readonly List<ExposedStack> ExposedStacks = new List<ExposedStack>();

        /// <summary>
        /// Becomes true only after the required patches are in place. Every patch checks it, so a
        /// failed start leaves the storage mod's own behaviour running.
        /// </summary>
        internal static bool Enabled { get; private set; }

        /// <summary>
        /// Resolves the storage mod's members by reflection and installs the patches. If
        /// SmartCupboard.Update, SpawnItem(Data,int,bool) or Effects.GetItem(string) is missing,
        /// nothing is patched and Enabled stays false. The remaining patches go through
        /// PatchOptional, which installs each one on its own.
        /// </summary>
        internal static void TryPatch(Harmony harmony)
        {
            try
            {
                Type smart = typeof(SmartCupboard);
                MethodInfo update = AccessTools.Method(smart, "Update");
                // Resolved with its exact parameter list so the right overload is patched and
                // later invoked with (data, slot, true).
                SpawnItemMethod = AccessTools.Method(smart, "SpawnItem", new Type[] { typeof(SmartMemory.Data), typeof(int), typeof(bool) });
                UpdateNetworkQuantityMethod = AccessTools.Method(smart, "UpdateNetworkQuantityClientRpc");
                Type effects = FindEffectsType();
                EffectsClass = effects;
                GetItemMethod = effects == null ? null : AccessTools.Method(effects, "GetItem", new Type[] { typeof(string) });
                ShouldRescaleMethod = effects == null ? null : AccessTools.Method(effects, "ShouldRescale");

                if (update == null || SpawnItemMethod == null || GetItemMethod == null)
                {
                    SelfSortingStoragePLUS.Logger.LogError("[StandIns] Could not resolve SelfSortingStorage's SmartCupboard.Update / SpawnItem / Effects.GetItem. Stand-ins are NOT active; the cupboard keeps its original behaviour.");
                    return;
                }

                // The SpawnItem prefix blocks every spawn the storage mod starts by itself; only
                // TryMaterialize's calls get through.
                harmony.Patch(SpawnItemMethod, prefix: new HarmonyMethod(typeof(StandInSystem), nameof(SpawnItemPrefix)));
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(StandInSystem), nameof(UpdatePostfix)));
                // Optional behaviours, each patched on its own so a SelfSortingStorage update that
                // renames or removes a member only loses that behaviour, not the whole mod.
                PatchOptional(harmony, "SmartCupboard.ServerCheckingIsFull (stacking when full)", () => AccessTools.Method(smart, "ServerCheckingIsFull"),
                    prefix: nameof(FullPrefix));
                PatchOptional(harmony, "StartOfRound.GetValueOfAllScrap (stored scrap value)", () => AccessTools.Method(typeof(StartOfRound), "GetValueOfAllScrap"),
                    postfix: nameof(ScrapValuePostfix));
                // Priority.First runs this prefix before other prefixes, so lent items are
                // despawned before anything else handles the sweep; Priority.Last runs the postfix
                // after the others, so surviving exposed scrap is folded back only once the sweep
                // is complete.
                PatchOptional(harmony, "RoundManager.DespawnPropsAtEndOfRound (sweep + team wipe)", () => AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound"),
                    prefix: nameof(SweepPrefix), postfix: nameof(WipePostfix), postfixPriority: Priority.Last, prefixPriority: Priority.First);
                PatchOptional(harmony, "GameNetworkManager.SaveItemsInShip (save)", () => AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip"),
                    postfix: nameof(SavePostfix));
                PatchOptional(harmony, "StartOfRound.LoadShipGrabbableItems (load check)", () => AccessTools.Method(typeof(StartOfRound), "LoadShipGrabbableItems"),
                    postfix: nameof(LoadPostfix));
                PatchOptional(harmony, "SmartCupboard.UpdateDisplayedQuantity (99+)", () => AccessTools.Method(smart, "UpdateDisplayedQuantity"),
                    postfix: nameof(QuantityTextPostfix));
                // Prefix and finalizer form a pair: the finalizer runs even when the original
                // throws, so inShipPhase is restored to the value the prefix saved.
                PatchOptional(harmony, "Effects.IsTriggerValid (storing while the ship moves)", () => effects == null ? null : AccessTools.Method(effects, "IsTriggerValid"),
                    prefix: nameof(StoreCheckPrefix), finalizer: nameof(StoreCheckFinalizer));
                if (ShouldRescaleMethod == null)
                {
                    SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not resolve Effects.ShouldRescale; big items will not be shrunk like SelfSortingStorage does.");
                }

                Enabled = true;
                SelfSortingStoragePLUS.Logger.LogInfo("[StandIns] Active: Smart Cupboard items are stored as data and shown by stand-ins.");
            }
            catch (Exception e)
            {
                Enabled = false;
                SelfSortingStoragePLUS.Logger.LogError("[StandIns] Failed to start, falling back to original behaviour: " + e);
            }
        }

        // Optional behaviour: a missing or renamed member only loses that one behaviour.
        static void PatchOptional(Harmony harmony, string label, Func<MethodBase> resolve,
            string prefix = null, string postfix = null, int postfixPriority = -1,
            string finalizer = null, int prefixPriority = -1)
        {
            // Resolving and patching are both inside the try, so a missing member and a Harmony
            // failure each cost only this one behaviour and produce a warning.
            try
            {
                MethodBase target = resolve();
                if (target == null)
                {
                    SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not resolve " + label + ". Stand-ins keep working, but that part of SelfSortingStorage's behaviour is not adapted.");
                    return;
                }
                HarmonyMethod pre = prefix == null ? null : new HarmonyMethod(typeof(StandInSystem), prefix);
                HarmonyMethod post = postfix == null ? null : new HarmonyMethod(typeof(StandInSystem), postfix);
                // A priority of -1 means the Harmony default is kept; only the sweep patch passes
                // explicit priorities.
                if (post != null && postfixPriority >= 0) post.priority = postfixPriority;
                if (pre != null && prefixPriority >= 0) pre.priority = prefixPriority;
                HarmonyMethod final = finalizer == null ? null : new HarmonyMethod(typeof(StandInSystem), finalizer);
                harmony.Patch(target, prefix: pre, postfix: post, finalizer: final);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not patch " + label + ": " + e.Message);
            }
        }

        // ------------------------------------------------------------------------- SSS internals

        // Works whether or not its internals are visible to this assembly.
        static Type FindEffectsType()
        {
            try
            {
                // Matches by simple type name plus a GetItem(string) method, so a type called
                // Effects in another namespace does not qualify. GetTypes can throw when some
                // types fail to load; that is caught and null is returned.
                foreach (Type type in typeof(SmartCupboard).Assembly.GetTypes())
                {
                    if (type.Name == "Effects" && AccessTools.Method(type, "GetItem", new Type[] { typeof(string) }) != null)
                        return type;
                }
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not scan SelfSortingStorage's types: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads a static property or field named "config" on the storage mod's Plugin type, trying
        /// the property first. A failure leaves the cache null, so the lookup is tried again next
        /// time.
        /// </summary>
        static object GetSssConfig()
        {
            if (ResolvedSssConfig && SssConfigInstance != null) return SssConfigInstance;
            ResolvedSssConfig = true;
            try
            {
                Type plugin = AccessTools.TypeByName("SelfSortingStorage.Plugin");
                if (plugin != null)
                {
                    object config = AccessTools.Property(plugin, "config")?.GetValue(null);
                    if (config == null)
                        config = AccessTools.Field(plugin, "config")?.GetValue(null);
                    SssConfigInstance = config;
                }
            }
            catch
            {
            }
            return SssConfigInstance;
        }

        /// <summary>
        /// Returns the value of a ConfigEntry&lt;bool&gt; field or property with the given name on
        /// the storage mod's config. Anything else, including a missing config or an entry of
        /// another type, yields the fallback. For example, quantityDisplayActive falls back to
        /// true.
        /// </summary>
        internal static bool ReadSssBool(string name, bool fallback)
        {
            try
            {
                object config = GetSssConfig();
                if (config == null) return fallback;
                Type type = config.GetType();
                object value = AccessTools.Field(type, name)?.GetValue(config) ?? AccessTools.Property(type, name)?.GetValue(config);
                return value is ConfigEntry<bool> entry ? entry.Value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Tries the storage mod's id lookup, then fills its item table and tries again, then falls
        /// back to matching the part of the id after the slash against the game's item list by
        /// name. Any exception gives null.
        /// </summary>
        internal static Item ResolveItem(string id)
        {
            try
            {
                if (GetItemMethod == null || StartOfRound.Instance == null) return null;
                Item item = GetItemMethod.Invoke(null, new object[] { id }) as Item;
                if (item != null) return item;
                if (TryFillSssItemCache())
                {
                    item = GetItemMethod.Invoke(null, new object[] { id }) as Item;
                    if (item != null) return item;
                }
                return FindItemByName(NameFromId(id));
            }
            catch
            {
                return null;
            }
        }

        // On a joining client SSS's modded item table can still be empty; fill it the same way SSS
        // does, from DawnLib's or LethalLib's lists.
        static bool TryFillSssItemCache()
        {
            if (SmartMemory.CacheItems.Count > 0 || EffectsClass == null) return false;
            float now = Time.unscaledTime;
            if (now < NextCacheFill) return false;
            NextCacheFill = now + 5f;
            try
            {
                // The storage mod's own compatibility flags are read first; the type lookups are
                // only fallbacks for when those flags can't be read.
                bool hasDawn = ReadSssCompatibility("DawnLibInstalled", AccessTools.TypeByName("Dawn.LethalContent") != null);
                bool hasLethalLib = ReadSssCompatibility("LethalLibInstalled", AccessTools.TypeByName("LethalLib.Modules.Items") != null);
                string method = hasDawn ? "FillUpCacheFromDawnLib" : (hasLethalLib ? "FillUpCacheFromLethalLib" : null);
                if (method == null) return false;
                AccessTools.Method(EffectsClass, method)?.Invoke(null, new object[] { SmartMemory.CacheItems });
                return SmartMemory.CacheItems.Count > 0;
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not fill the modded item table on this client: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the first bool-valued static property or field with this name on any type named
        /// Compatibility in the storage mod's assembly; otherwise the fallback.
        /// </summary>
        static bool ReadSssCompatibility(string name, bool fallback)
        {
            try
            {
                foreach (Type type in typeof(SmartCupboard).Assembly.GetTypes())
                {
                    if (type.Name != "Compatibility") continue;
                    object value = AccessTools.Property(type, name)?.GetValue(null) ?? AccessTools.Field(type, name)?.GetValue(null);
                    if (value is bool b) return b;
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Returns the first entry whose itemName matches exactly, with ordinal string equality.
        /// </summary>
        static Item FindItemByName(string itemName)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null) return null;
            foreach (Item item in round.allItemsList.itemsList)
                if (item != null && item.itemName == itemName) return item;
            return null;
        }

        // How SSS rescales an item of the given size (what the stand-in is built at).
        internal static bool TryGetRescaleFactor(Vector3 size, out float factor)
        {
            factor = 100f;
            if (ShouldRescaleMethod == null) return false;
            try
            {
                object[] args = new object[] { size, 0f };
                object result = ShouldRescaleMethod.Invoke(null, args);
                bool rescale = result is bool b && b;
                factor = (float)args[1];
                return rescale;
            }
            catch
            {
                return false;
            }
        }

        // SelfSortingStorage ids are "<modDomain>/<itemName>".
        internal static string NameFromId(string id)
        {
            int slash = id.IndexOf('/');
            return slash < 0 ? id : id.Substring(slash + 1);
        }

        // The key of a slot's pose: "slot|id".
        internal static string PoseKey(int slot, string id)
        {
            return slot + "|" + id;
        }

        /// <summary>
        /// Splits at the first bar, so an id that contains '|' stays whole. A key starting with '|'
        /// or with a non-numeric prefix is rejected.
        /// </summary>
        static bool TrySplitPoseKey(string key, out int slot, out string id)
        {
            slot = -1;
            id = string.Empty;
            int bar = key.IndexOf('|');
            if (bar <= 0 || !int.TryParse(key.Substring(0, bar), out slot)) return false;
            id = key.Substring(bar + 1);
            return true;
        }

        // The one frame every stored pose is recorded and compared in: the ship's movement (elevator
        // landing) is not part of a pose, so a landing must not void the calibration or move the
        // stand-ins. Both sides share the same elevatorTransform, so their comparisons agree.
        internal static Quaternion RelativeToShip(Quaternion world)
        {
            Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            return ship != null ? Quaternion.Inverse(ship.rotation) * world : world;
        }

        // A pose measured for the same item in any slot, under a place that faces the same way
        // relative to the ship, stands in until this slot's own pose is measured.
        internal static bool TryGetProvisionalPose(string id, Quaternion parentRotation, out PoseOverride pose)
        {
            Quaternion shipRotation = RelativeToShip(parentRotation);
            foreach (KeyValuePair<string, PoseOverride> entry in PoseOverrides)
            {
                if (TrySplitPoseKey(entry.Key, out _, out string poseId) && poseId == id && Quaternion.Angle(entry.Value.ParentRotation, shipRotation) < ParentRotationToleranceDegrees)
                {
                    pose = entry.Value;
                    return true;
                }
            }
            pose = default;
            return false;
        }

        /// <summary>
        /// An exact-key pose measured under a place that is now rotated by 10 degrees or more
        /// relative to the ship does not count, so NeedsCalibration becomes true again for that
        /// slot.
        /// </summary>
        internal static bool TryGetPoseOverride(int slot, string id, Quaternion parentRotation, out PoseOverride pose)
        {
            return PoseOverrides.TryGetValue(PoseKey(slot, id), out pose) && Quaternion.Angle(pose.ParentRotation, RelativeToShip(parentRotation)) < ParentRotationToleranceDegrees;
        }

        // Writes the quantity into one of SSS's `quantitiesTexts` on a single line.
        internal static void ShowQuantity(TMP_Text label, int quantity)
        {
            label.text = FormatQuantity(quantity);
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
        }

        // The quantity counter's text, capped at "99+". Nothing is shown for a quantity below one.
        internal static string FormatQuantity(int quantity)
        {
            if (quantity <= 0) return string.Empty;
            return quantity <= 99 ? quantity.ToString() : "99+";
        }

        /// <summary>
        /// The result is cached per id, so the warning is logged once per id until GetCup clears
        /// the cache.
        /// </summary>
        static bool NeedsRealItem(string id)
        {
            if (NeedsRealCache.TryGetValue(id, out bool cached)) return cached;
            bool needs = !StandInVisual.CanBuild(id);
            NeedsRealCache[id] = needs;
            if (needs) SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] '" + id + "' can't be shown as a stand-in (unknown item or no usable meshes). Its real item stays in the cupboard as in base SelfSortingStorage.");
            return needs;
        }

        /// <summary>
        /// Creating a new Cup resets the static caches, because poses, build results and
        /// calibration samples belong to the previous cupboard. It also clears RegisteredMessaging,
        /// which makes EnsureNet register the handlers again. States that arrived before any Cup
        /// existed become this Cup's Desired and are applied on its first spawned Update.
        /// </summary>
        static Cup GetCup(SmartCupboard cupboard)
        {
            if (Cups.TryGetValue(cupboard, out Cup cup)) return cup;
            cup = new Cup { CreatedAt = Time.unscaledTime };
            RegisteredMessaging = null;
            PoseOverrides.Clear();
            NeedsRealCache.Clear();
            LastCalibrationSample.Clear();
            foreach (KeyValuePair<int, SlotState> pending in PendingStates) cup.Desired[pending.Key] = pending.Value;
            if (PendingStates.Count > 0) cup.DesiredDirty = true;
            PendingStates.Clear();
            Cups.Add(cupboard, cup);
            return cup;
        }

        // SSS's SpawnItem runs only while this mod lends an item out.
        static bool SpawnItemPrefix()
        {
            return !Enabled || Materializing;
        }

        // -------------------------------------------------------------------------- per-frame logic

        static void UpdatePostfix(SmartCupboard __instance)
        {
            if (!Enabled) return;
            try
            {
                Cup cup = GetCup(__instance);
                CurrentCupboard = __instance;
                CurrentCup = cup;
                // Every cupboard gets one, even ones this host never opens.
                if (!cup.PinnerAdded)
                {
                    cup.PinnerAdded = true;
                    if (__instance.GetComponent<StandInPinner>() == null) __instance.gameObject.AddComponent<StandInPinner>();
                }
                if (!__instance.IsSpawned) return;

                EnsureNet();
                float now = Time.unscaledTime;
                if (__instance.IsServer)
                {
                    ServerTick(__instance, cup, now);
                }
                else if (!cup.HelloSent)
                {
                    // SendHello returns false when sending failed, so a client keeps retrying each
                    // frame until the host has been asked for a snapshot.
                    cup.HelloSent = SendHello();
                }

                if (cup.DesiredDirty) ApplyDesired(__instance, cup);
                ClientHover(__instance, cup, now);
            }
            catch (Exception e)
            {
                float now = Time.unscaledTime;
                if (now - LastErrorLog > 10f)
                {
                    LastErrorLog = now;
                    SelfSortingStoragePLUS.Logger.LogError("[StandIns] Update failed: " + e);
                }
            }
        }

        // -------------------------------------------------------------------------- client visuals

        static void ApplyDesired(SmartCupboard cupboard, Cup cup)
        {
            cup.DesiredDirty = false;
            foreach (KeyValuePair<int, SlotState> entry in cup.Desired)
                ApplySlot(cupboard, cup, entry.Key, entry.Value);
            if (!cup.ReportedShowing && cup.StandIns.Count > 0)
            {
                cup.ReportedShowing = true;
                SelfSortingStoragePLUS.Logger.LogInfo("[StandIns] Showing " + cup.StandIns.Count + " stand-in(s) from the host's cupboard.");
            }
        }

        static void ApplySlot(SmartCupboard cupboard, Cup cup, int slot, SlotState state)
        {
            cup.Applied.TryGetValue(slot, out SlotState old);
            if (old.Equals(state)) return;
            cup.Applied[slot] = state;

            if (!state.Valid)
            {
                DestroyStandIn(cup, slot);
                SetQuantityText(cupboard, slot, 0);
                return;
            }

            if (!cup.StandIns.TryGetValue(slot, out StandIn standIn) || standIn.Id != state.Id)
            {
                DestroyStandIn(cup, slot);
                standIn = StandInVisual.Build(cupboard, slot, state.Id);
                if (standIn != null) cup.StandIns[slot] = standIn;
            }

            if (standIn != null && !state.Real)
            {
                standIn.Root.SetActive(true);
                RestoreHiddenReal(cup, slot);
                cup.HandoverSince.Remove(slot);
            }
            SetQuantityText(cupboard, slot, state.Quantity);

            // A drop sound plays for a new stack or a larger quantity, but not while a real item
            // is out and not in the quiet period after the Cup was created. Example: 4 to 5 units
            // plays it; 5 to 4 does not.
            if (standIn != null && !state.Real && (!old.Valid || state.Quantity > old.Quantity) && Time.unscaledTime - cup.CreatedAt > QuietSecondsAfterSpawn)
            {
                PlayDropSound(state.Id, standIn.Root.transform.position);
            }
        }

        internal static void PinRealItems(SmartCupboard cupboard)
        {
            if (!Enabled || !Cups.TryGetValue(cupboard, out Cup cup)) return;
            foreach (KeyValuePair<int, StandIn> entry in cup.StandIns)
            {
                StandIn standIn = entry.Value;
                int slot = entry.Key;
                if (standIn.Root == null || slot < 0 || slot >= cupboard.placePositions.Length) continue;
                Transform place = cupboard.placePositions[slot];
                if (place == null) continue;

                // Without a measured pose the stand-in's pose is only calculated, so the real item
                // is left where the game put it.
                bool sitting = !NeedsCalibration(cupboard, slot, standIn.Id);

                // A stand-in left pending for too long is shown normally again.
                if (standIn.Pending && Time.unscaledTime - standIn.CreatedAt > PendingTimeoutSeconds)
                    standIn.SetPending(false);

                cup.Applied.TryGetValue(slot, out SlotState appliedState);
                bool standInShown = appliedState.Real && standIn.Root.activeSelf;
                Transform standInTransform = standIn.Root.transform;
                bool pinned = false;
                for (int i = 0; i < place.childCount; i++)
                {
                    Transform child = place.GetChild(i);
                    if (child == standInTransform) continue;
                    GrabbableObject item = child.GetComponent<GrabbableObject>();
                    if (item == null) continue;
                    if (item.isHeld || item.isHeldByEnemy)
                    {
                        // Being carried: the real item is the one on screen (a harmless no-op when the
                        // stand-in was never covering it).
                        RestoreHiddenReal(cup, slot);
                        RestoreTextCollider(item);
                        continue;
                    }

                    if (sitting && standIn.IsText)
                    {
                        pinned = PinToTextBox(place, child, item, standIn);
                    }
                    else if (sitting)
                    {
                        RestoreTextCollider(item);
                        child.localPosition = standInTransform.localPosition;
                        child.localRotation = standInTransform.localRotation;
                        if (item.originalScale != Vector3.zero) child.localScale = standInTransform.localScale;
                        // The fall fields are set to the pinned position and marked finished, so
                        // the game's falling logic leaves the item where it was put instead of
                        // dropping it back toward its own target.
                        item.startFallingPosition = standInTransform.localPosition;
                        item.targetFloorPosition = standInTransform.localPosition;
                        item.fallTime = 1f;
                        item.reachedFloorTarget = true;
                        item.hasHitGround = true;
                        pinned = item.originalScale != Vector3.zero;
                    }
                    if (standInShown)
                    {
                        HideReal(cup, slot, item);
                    }
                }

                if (!standInShown) cup.HandoverSince.Remove(slot);
                else if (standIn.IsText) cup.HandoverSince.Remove(slot);
                else if (cup.LastAimSent != slot) cup.HandoverSince.Remove(slot);
                else
                {
                    if (!cup.HandoverSince.TryGetValue(slot, out float since))
                    {
                        since = Time.unscaledTime;
                        cup.HandoverSince[slot] = since;
                    }
                    if (pinned || Time.unscaledTime - since > HandoverTimeoutSeconds)
                    {
                        standIn.Root.SetActive(false);
                        RestoreHiddenReal(cup, slot);
                        cup.HandoverSince.Remove(slot);
                    }
                }
            }
        }

        /// <summary>
        /// Every renderer currently disabled by HideReal, across all cupboards, so other code can
        /// tell these apart from renderers the game hid.
        /// </summary>
        static readonly HashSet<Renderer> HiddenRenderers = new HashSet<Renderer>();

        // Whether a renderer was hidden here because a stand-in covers its real item.
        internal static bool IsHiddenByStandIns(Renderer renderer)
        {
            return HiddenRenderers.Contains(renderer);
        }

        /// <summary>
        /// Records only renderers and scan nodes that are enabled or active now, so
        /// RestoreHiddenReal turns back on only what was hidden here. The lists are kept per slot
        /// and grow across calls until restored.
        /// </summary>
        static void HideReal(Cup cup, int slot, GrabbableObject item)
        {
            if (!cup.HiddenReal.TryGetValue(slot, out List<Renderer> hidden))
            {
                hidden = new List<Renderer>();
                cup.HiddenReal[slot] = hidden;
            }
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    hidden.Add(renderer);
                    HiddenRenderers.Add(renderer);
                }
            }
            if (!cup.HiddenScanNodes.TryGetValue(slot, out List<GameObject> nodes))
            {
                nodes = new List<GameObject>();
                cup.HiddenScanNodes[slot] = nodes;
            }
            foreach (ScanNodeProperties node in item.GetComponentsInChildren<ScanNodeProperties>(true))
            {
                if (node == null || !node.gameObject.activeSelf) continue;
                node.gameObject.SetActive(false);
                nodes.Add(node.gameObject);
            }
        }

        /// <summary>
        /// Scan nodes and renderers that have been destroyed meanwhile are skipped; both lists are
        /// emptied afterwards.
        /// </summary>
        static void RestoreHiddenReal(Cup cup, int slot)
        {
            if (cup.HiddenScanNodes.TryGetValue(slot, out List<GameObject> nodes))
            {
                foreach (GameObject node in nodes) if (node != null) node.SetActive(true);
                nodes.Clear();
            }
            if (!cup.HiddenReal.TryGetValue(slot, out List<Renderer> hidden)) return;
            foreach (Renderer renderer in hidden)
            {
                HiddenRenderers.Remove(renderer);
                if (renderer != null) renderer.enabled = true;
            }
            hidden.Clear();
        }

        static void RebuildStandIn(int slot, string id)
        {
            SmartCupboard cupboard = CurrentCupboard;
            Cup cup = CurrentCup;
            if (cupboard == null || cup == null) return;
            if (!cup.StandIns.TryGetValue(slot, out StandIn old) || old.Id != id) return;
            DestroyStandIn(cup, slot);
            StandIn rebuilt = StandInVisual.Build(cupboard, slot, id);
            if (rebuilt == null) return;
            cup.StandIns[slot] = rebuilt;
            rebuilt.Root.SetActive(true);
        }

        static void DestroyStandIn(Cup cup, int slot)
        {
            if (!cup.StandIns.TryGetValue(slot, out StandIn standIn)) return;
            standIn.Destroy();
            cup.StandIns.Remove(slot);
        }

        /// <summary>
        /// Out-of-range slots, missing labels and a storage-mod config with quantityDisplayActive
        /// off leave the label untouched. Exceptions are swallowed so a label problem does not stop
        /// ApplySlot.
        /// </summary>
        static void SetQuantityText(SmartCupboard cupboard, int slot, int quantity)
        {
            try
            {
                if (slot < 0 || slot >= cupboard.quantitiesTexts.Length || cupboard.quantitiesTexts[slot] == null) return;
                if (!ReadSssBool("quantityDisplayActive", true)) return;
                ShowQuantity(cupboard.quantitiesTexts[slot], quantity);
            }
            catch
            {
            }
        }

        static void PlayDropSound(string id, Vector3 position)
        {
            try
            {
                Item item = ResolveItem(id);
                if (item != null && item.dropSFX != null) AudioSource.PlayClipAtPoint(item.dropSFX, position, 0.7f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the aimed slot when it changes, and repeats a held slot every AimHeartbeatSeconds.
        /// A slot of -1 is sent once when the aim leaves, not repeated.
        /// </summary>
        static void ClientHover(SmartCupboard cupboard, Cup cup, float now)
        {
            int slot = FindAimedSlot(cupboard, cup, out bool keep);
            // In the middle of a grab animation: say nothing, the host keeps the lease while the
            // player stays around.
            if (keep) return;
            if (slot != cup.LastAimSent || (slot >= 0 && now - cup.LastAimSentAt >= AimHeartbeatSeconds))
            {
                cup.LastAimSent = slot;
                cup.LastAimSentAt = now;
                SendAim(slot);
            }
        }

        static int FindAimedSlot(SmartCupboard cupboard, Cup cup, out bool keepCurrent)
        {
            keepCurrent = false;
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead || player.gameplayCamera == null || cup.StandIns.Count == 0) return -1;
            if (player.isGrabbingObjectAnimation)
            {
                keepCurrent = true;
                return -1;
            }
            // A full inventory counts as not aiming, so no item is lent to a player who could not
            // pick it up.
            if (player.FirstEmptyItemSlot(null) == -1) return -1;

            Transform camera = player.gameplayCamera.transform;
            if (Vector3.Distance(camera.position, cupboard.transform.position) > 9f) return -1;
            Ray ray = new Ray(camera.position, camera.forward);
            float margin = AimMargin;

            // The slot already aimed at keeps the aim with a wider margin.
            int current = cup.LastAimSent;
            if (current >= 0 && cup.StandIns.TryGetValue(current, out StandIn aimed) && aimed.Root != null && AimsAtSlot(aimed, ray, margin * 2f, out _))
                return current;

            int best = -1;
            float bestDistance = float.MaxValue;
            foreach (KeyValuePair<int, StandIn> entry in cup.StandIns)
            {
                StandIn standIn = entry.Value;
                int slot = entry.Key;
                if (standIn.Root == null || slot < 0 || slot >= cupboard.placePositions.Length) continue;
                Vector3 toStandIn = standIn.Root.transform.position - ray.origin;
                float along = Vector3.Dot(toStandIn, ray.direction);
                if (along < -0.5f || along > 6f) continue;
                if ((toStandIn - ray.direction * along).sqrMagnitude > 2.25f) continue;
                // Among all hits, the nearest one along the ray wins.
                if (AimsAtSlot(standIn, ray, margin, out float distance) && distance < bestDistance)
                {
                    best = slot;
                    bestDistance = distance;
                }
            }
            return best;
        }

        static bool AimsAtSlot(StandIn standIn, Ray ray, float margin, out float distance)
        {
            if (standIn.IsText) return standIn.RaycastText(ray, AimDistance, margin, out distance);
            if (standIn.HasBox) return standIn.RaycastBox(ray, AimDistance, margin, out distance);
            Bounds bounds = standIn.WorldBounds();
            bounds.Expand(0.05f + margin * 2f);
            return bounds.IntersectRay(ray, out distance) && distance <= AimDistance;
        }

        static GrabbableObject FindRealItem(Transform slotTransform, Transform standInRoot)
        {
            if (slotTransform == null) return null;
            for (int i = 0; i < slotTransform.childCount; i++)
            {
                Transform child = slotTransform.GetChild(i);
                if (child == standInRoot) continue;
                GrabbableObject item = child.GetComponent<GrabbableObject>();
                if (item != null && !item.isHeld && !item.isHeldByEnemy) return item;
            }
            return null;
        }

        // ------------------------------------------------------------------------------ reordering

        // The order a player reads the slots in: rows from the top down (when they differ in
        // height), each row from left to right as seen on the quantity labels.
        static bool EnsureReadingOrder(SmartCupboard cupboard, Cup cup)
        {
            if (cup.ReadingOrder != null) return true;
            List<List<SmartMemory.Data>> list = cupboard.memory.ItemList;
            int rows = list.Count;
            int rowLength = rows > 0 ? list[0].Count : 0;
            int count = rows * rowLength;
            TMP_Text[] labels = cupboard.quantitiesTexts;
            Transform[] places = cupboard.placePositions;
            if (rowLength <= 0 || labels == null || places == null || labels.Length < count || places.Length < count) return false;
            for (int i = 0; i < count; i++)
            {
                if (labels[i] == null || places[i] == null) return false;
            }

            // The first quantity label's right axis defines "left to right" for every row.
            Vector3 right = labels[0].transform.right;
            float[] rowHeight = new float[rows];
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            for (int row = 0; row < rows; row++)
            {
                float sum = 0f;
                for (int column = 0; column < rowLength; column++) sum += places[row * rowLength + column].position.y;
                rowHeight[row] = sum / rowLength;
                lowest = Mathf.Min(lowest, rowHeight[row]);
                highest = Mathf.Max(highest, rowHeight[row]);
            }
            List<int> rowOrder = new List<int>();
            for (int row = 0; row < rows; row++) rowOrder.Add(row);
            // Rows keep memory order unless their average heights differ by more than 2 cm;
            // otherwise they are sorted highest first.
            if (highest - lowest > 0.02f)
                rowOrder.Sort((a, b) => rowHeight[b].CompareTo(rowHeight[a]));

            List<int> order = new List<int>();
            foreach (int row in rowOrder)
            {
                List<int> columns = new List<int>();
                for (int column = 0; column < rowLength; column++) columns.Add(column);
                columns.Sort((a, b) => Vector3.Dot(places[row * rowLength + a].position, right).CompareTo(Vector3.Dot(places[row * rowLength + b].position, right)));
                foreach (int column in columns) order.Add(row * rowLength + column);
            }
            int[] readingOrder = order.ToArray();
            int[] orderIndex = new int[count];
            // OrderIndex inverts ReadingOrder: it maps a slot number to its position in reading
            // order.
            for (int i = 0; i < readingOrder.Length; i++) orderIndex[readingOrder[i]] = i;
            cup.OrderIndex = orderIndex;
            cup.ReadingOrder = readingOrder;
            return true;
        }

        /// <summary>
        /// Shows the hovered slot's name and move hints as control tips and turns key presses into
        /// swap requests. HoveredSlot is set in DrawHoverHighlight, so this must run after it. Tips
        /// are hidden when nothing is hovered or no reading order can be made.
        /// </summary>
        static void UpdateSwapControls(SmartCupboard cupboard, Cup cup)
        {
            try
            {
                int slot = cup.HoveredSlot;
                PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (slot < 0 || player == null || !EnsureReadingOrder(cupboard, cup))
                {
                    HideSwapTip(cup);
                    return;
                }
                int[] order = cup.ReadingOrder;
                int position = cup.OrderIndex[slot];
                int rowLength = cupboard.memory.ItemList[0].Count;
                bool canMoveBack = position > 0;
                bool canMoveForward = position < order.Length - 1;
                List<string> lines = new List<string>();
                SmartMemory.Data data = cupboard.memory.ItemList[slot / rowLength][slot % rowLength];
                if (data.IsValid())
                    lines.Add("<b>" + (ResolveItem(data.Id)?.itemName ?? NameFromId(data.Id)) + "</b>");
                if (canMoveBack)
                {
                    // The hint says "row" instead of left or right when the neighbour in reading
                    // order is in a different memory row.
                    bool otherRow = order[position - 1] / rowLength != slot / rowLength;
                    lines.Add((otherRow ? "Move to previous row" : "Move left") + " : " + StandInKeybinds.KeyName(false));
                }
                if (canMoveForward)
                {
                    bool otherRow = order[position + 1] / rowLength != slot / rowLength;
                    lines.Add((otherRow ? "Move to next row" : "Move right") + " : " + StandInKeybinds.KeyName(true));
                }
                ShowSwapTip(cup, player, lines);
                // The tips stay visible while typing or using the terminal, but key presses are
                // ignored then.
                if (!InputAllowed(player)) return;
                // Forward is checked first, so when both keys are pressed in the same frame only
                // the forward move is requested.
                if (canMoveForward && StandInKeybinds.WasPressed(true))
                    RequestSwap(cupboard, cup, slot, 1);
                else if (canMoveBack && StandInKeybinds.WasPressed(false))
                    RequestSwap(cupboard, cup, slot, -1);
            }
            catch (Exception e)
            {
                float now = Time.unscaledTime;
                if (now - LastErrorLog > 10f)
                {
                    LastErrorLog = now;
                    SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Reorder controls failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Input counts only with a locked cursor and a live player. The chat and terminal flags
        /// are read by reflection; a missing field reads as false and so does not block input.
        /// </summary>
        static bool InputAllowed(PlayerControllerB player)
        {
            if (player.isPlayerDead || Cursor.lockState != CursorLockMode.Locked) return false;
            return !ReadBool(player, "isTypingChat") && !ReadBool(player, "inTerminalMenu");
        }

        static bool ReadBool(object target, string field)
        {
            try
            {
                object value = AccessTools.Field(target.GetType(), field)?.GetValue(target);
                return value is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the slot and its neighbour in reading order (direction +1 or -1) to the host. The
        /// client cooldown starts only when a request is actually sent.
        /// </summary>
        static void RequestSwap(SmartCupboard cupboard, Cup cup, int slot, int direction)
        {
            float now = Time.unscaledTime;
            if (now < NextSwapAllowed) return;
            int target = cup.OrderIndex[slot] + direction;
            if (target < 0 || target >= cup.ReadingOrder.Length) return;
            NextSwapAllowed = now + SwapCooldownSeconds;
            SendSwap(slot, cup.ReadingOrder[target]);
        }

        /// <summary>
        /// Resolved only once; a method that was not found stays null and every caller checks for
        /// that.
        /// </summary>
        static void ResolveTipMethods()
        {
            if (ResolvedTips) return;
            ResolvedTips = true;
            try
            {
                ShowTipsMethod = AccessTools.Method(typeof(HUDManager), "ChangeControlTipMultiple");
                ClearTipsMethod = AccessTools.Method(typeof(HUDManager), "ClearControlTips");
                ItemTipsMethod = AccessTools.Method(typeof(GrabbableObject), "SetControlTipsForItem");
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not find the game's control tip methods: " + e.Message);
            }
        }

        static GrabbableObject HeldItem(PlayerControllerB player)
        {
            GrabbableObject[] slots = player.ItemSlots;
            int current = player.currentItemSlot;
            if (slots == null || current < 0 || current >= slots.Length) return null;
            return slots[current];
        }

        /// <summary>
        /// Skips the reflective call when the same text is already shown with the same held item,
        /// since showing tips each frame would keep replacing the HUD lines.
        /// </summary>
        static void ShowSwapTip(Cup cup, PlayerControllerB player, List<string> lines)
        {
            ResolveTipMethods();
            if (ShowTipsMethod == null || HUDManager.Instance == null || lines.Count == 0) return;
            string text = string.Join("\n", lines);
            GrabbableObject held = HeldItem(player);
            if (cup.TipShown && cup.TipText == text && ReferenceEquals(cup.TipHeld, held)) return;
            ShowTipsMethod.Invoke(HUDManager.Instance, new object[] { lines.ToArray(), false, null });
            cup.TipShown = true;
            cup.TipText = text;
            cup.TipHeld = held;
        }

        /// <summary>
        /// Gives the HUD back to the held item's own control tips when there is one; otherwise the
        /// tips are cleared.
        /// </summary>
        static void HideSwapTip(Cup cup)
        {
            if (!cup.TipShown) return;
            cup.TipShown = false;
            cup.TipText = string.Empty;
            cup.TipHeld = null;
            try
            {
                ResolveTipMethods();
                PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                GrabbableObject held = player != null ? HeldItem(player) : null;
                if (held != null && ItemTipsMethod != null)
                    ItemTipsMethod.Invoke(held, null);
                else if (HUDManager.Instance != null)
                    ClearTipsMethod?.Invoke(HUDManager.Instance, null);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not restore the control tips: " + e.Message);
            }
        }

        // Host: swaps two neighbouring slots (in reading order) of the stored data.
        static void HandleSwap(ulong clientId, int from, int to)
        {
            SmartCupboardGuard(out Cup cup, out SmartCupboard cupboard);
            if (cup == null || cupboard == null || !EnsureReadingOrder(cupboard, cup)) return;
            float now = Time.unscaledTime;
            if (now - cup.LastSwapAt < SwapCooldownSeconds) return;
            int[] orderIndex = cup.OrderIndex;
            if (from < 0 || to < 0 || from >= orderIndex.Length || to >= orderIndex.Length || from == to) return;
            // Adjacency is checked in reading order, not in memory order. Example: with order
            // [3,4,5,0,1,2], slots 5 and 0 are neighbours.
            if (Mathf.Abs(orderIndex[from] - orderIndex[to]) != 1) return;

            List<List<SmartMemory.Data>> list = cupboard.memory.ItemList;
            int rowLength = list[0].Count;
            SmartMemory.Data first = list[from / rowLength][from % rowLength];
            SmartMemory.Data second = list[to / rowLength][to % rowLength];
            if (!first.IsValid() && !second.IsValid()) return;
            foreach (int slot in new int[] { from, to })
            {
                if (TryGetReal(cupboard, slot, out GrabbableObject item) && item != null
                    && (item.isHeld || item.isHeldByEnemy || item.heldByPlayerOnServer)) return;
            }

            cup.LastSwapAt = now;
            foreach (int slot in new int[] { from, to })
            {
                // Real items are despawned before the data moves, so no lent item stays parented
                // to a place whose stored unit has changed; ServerTick lends again where needed.
                if (TryGetReal(cupboard, slot, out GrabbableObject item) && item != null) Dematerialize(cupboard, slot, item, false);
                cup.RetryAfter.Remove(slot);
                cup.RetryCount.Remove(slot);
            }
            list[from / rowLength][from % rowLength] = second;
            list[to / rowLength][to % rowLength] = first;
            Reconcile(cupboard, cup);
        }

        // Shows the shared crosshair hint while the front of the cupboard is aimed at.
        static void UpdateCrosshair(SmartCupboard cupboard, Cup cup)
        {
            bool show = false;
            try
            {
                show = ShouldShowCrosshair(cupboard, cup);
            }
            catch
            {
            }
            StandInCrosshair.Request(show);
        }

        // Not while the game's own interact icon is up.
        static bool ShouldShowCrosshair(SmartCupboard cupboard, Cup cup)
        {
            if (Cursor.lockState != CursorLockMode.Locked) return false;
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead || player.gameplayCamera == null) return false;
            if (InteractIconVisible(player)) return false;

            // Only over the part of the cupboard the slots span, and only from the side its
            // quantity labels face, unless a stand-in is aimed at.
            if (!TryGetFrontRegion(cupboard, cup, out FrontRegion region)) return cup.LastAimSent >= 0;

            Transform camera = player.gameplayCamera.transform;
            Vector3 forward = camera.forward;
            float facing = Vector3.Dot(region.Normal, forward);
            // With the view nearly parallel to the plane (|cos| below 0.05) the division would
            // blow up, so that case is not tested.
            if (Mathf.Abs(facing) < 0.05f) return cup.LastAimSent >= 0;
            float dist = Vector3.Dot(region.Origin - camera.position, region.Normal) / facing;
            if (dist < 0f || dist > 6f) return cup.LastAimSent >= 0;
            Vector3 hit = camera.position + forward * dist - region.Origin;
            float across = Vector3.Dot(hit, region.Across);
            float up = Vector3.Dot(hit, region.Up);
            if (across < region.AcrossMin || across > region.AcrossMax || up < region.UpMin || up > region.UpMax) return cup.LastAimSent >= 0;
            return region.FrontSign == 0
                || Vector3.Dot(camera.position - region.Origin, region.Normal) * region.FrontSign > 0f
                || cup.LastAimSent >= 0;
        }

        /// <summary>
        /// Looked up once by reflection; a missing field means the game's interact icon is never
        /// treated as visible.
        /// </summary>
        static FieldInfo CursorIconField;
        static bool CursorIconResolved;

        static bool InteractIconVisible(PlayerControllerB player)
        {
            if (!CursorIconResolved)
            {
                CursorIconResolved = true;
                CursorIconField = AccessTools.Field(typeof(PlayerControllerB), "cursorIcon");
            }
            if (CursorIconField != null && CursorIconField.GetValue(player) is Behaviour icon && icon != null)
            {
                return icon.isActiveAndEnabled;
            }
            return false;
        }

        /// <summary>
        /// The slots' plane: an origin at the slots' centre, orthonormal Across, Up and Normal
        /// axes, and extents along Across and Up measured from the origin.
        /// </summary>
        readonly struct FrontRegion
        {
            public readonly Vector3 Origin;
            public readonly Vector3 Across;
            public readonly Vector3 Up;
            public readonly Vector3 Normal;
            public readonly float AcrossMin;
            public readonly float AcrossMax;
            public readonly float UpMin;
            public readonly float UpMax;
            // +1/-1: the side of Normal the labels live on (the card appears only from there); 0
            // when that side can't be told.
            public readonly int FrontSign;

            public FrontRegion(Vector3 origin, Vector3 across, Vector3 up, Vector3 normal,
                float acrossMin, float acrossMax, float upMin, float upMax, int frontSign)
            {
                Origin = origin; Across = across; Up = up; Normal = normal;
                AcrossMin = acrossMin; AcrossMax = acrossMax; UpMin = upMin; UpMax = upMax;
                FrontSign = frontSign;
            }
        }

        /// <summary>
        /// Builds the front region from the place transforms. Across sums every row's
        /// last-minus-first offset, Up sums every column's last-row-minus-first-row offset, and the
        /// normal is their cross product. Fails when the memory grid is empty or any place is
        /// missing.
        /// </summary>
        static bool TryGetFrontRegion(SmartCupboard cupboard, Cup cup, out FrontRegion region)
        {
            region = default;
            List<List<SmartMemory.Data>> list = cupboard.memory.ItemList;
            int rows = list.Count;
            int rowLength = rows > 0 ? list[0].Count : 0;
            Transform[] slots = cupboard.placePositions;
            if (rows == 0 || rowLength == 0 || slots.Length < rows * rowLength) return false;
            Vector3 center = Vector3.zero;
            for (int i = 0; i < rows * rowLength; i++)
            {
                if (slots[i] == null) return false;
                center += slots[i].position;
            }
            center /= rows * rowLength;
            // Slot directions instead of global axes: the place transforms define the rows and
            // columns.
            Vector3 across = Vector3.zero;
            if (rowLength >= 2)
            {
                for (int row = 0; row < rows; row++) across += slots[row * rowLength + rowLength - 1].position - slots[row * rowLength].position;
            }
            Vector3 up = Vector3.zero;
            if (rows >= 2)
            {
                for (int column = 0; column < rowLength; column++) up += slots[(rows - 1) * rowLength + column].position - slots[column].position;
            }
            // A single column or a single row gives no direction; the cupboard's right axis and
            // world up are used instead.
            if (across.sqrMagnitude < 0.0001f) across = cupboard.transform.right;
            if (up.sqrMagnitude < 0.0001f) up = Vector3.up;
            across.Normalize();
            up.Normalize();
            Vector3 normal = Vector3.Cross(across, up);
            if (normal.sqrMagnitude < 0.01f) normal = cupboard.transform.forward;
            normal.Normalize();
            // Re-derive the level direction from the normal so the three axes are exactly
            // perpendicular whatever the rows carry.
            up = Vector3.Cross(normal, across).normalized;
            float acrossMin = float.MaxValue;
            float acrossMax = float.MinValue;
            float upMin = float.MaxValue;
            float upMax = float.MinValue;
            for (int i = 0; i < rows * rowLength; i++)
            {
                Vector3 d = slots[i].position - center;
                float a = Vector3.Dot(d, across);
                float u = Vector3.Dot(d, up);
                acrossMin = Mathf.Min(acrossMin, a);
                acrossMax = Mathf.Max(acrossMax, a);
                upMin = Mathf.Min(upMin, u);
                upMax = Mathf.Max(upMax, u);
            }
            // The place positions mark where an item goes, so a margin gives the items past the
            // corner positions room in the region.
            acrossMin -= FrontMargin;
            acrossMax += FrontMargin;
            upMin -= FrontMargin;
            upMax += FrontMargin;

            // The front side is the one the quantity counters stand on, judged by where they sit.
            int frontSign = 0;
            {
                float total = 0f;
                int used = 0;
                for (int i = 0; i < Mathf.Min(cupboard.quantitiesTexts.Length, rows * rowLength); i++)
                {
                    if (cupboard.quantitiesTexts[i] == null) continue;
                    total += Vector3.Dot(cupboard.quantitiesTexts[i].transform.position - slots[i].position, normal);
                    used++;
                }
                if (used > 0 && Mathf.Abs(total / used) >= AimMargin) frontSign = total > 0f ? 1 : -1;
            }

            // The side the trigger collider's bounds lie on has to agree.
            int triggerSign = 0;
            {
                Collider trigger = FrontCollider(cupboard);
                if (trigger != null)
                {
                    float side = Vector3.Dot(trigger.bounds.center - center, normal);
                    // The trigger collider's centre must be at least 5 cm off the slot plane to
                    // give a side.
                    if (Mathf.Abs(side) >= 0.05f) triggerSign = side > 0f ? 1 : -1;
                }
            }

            // The back side is left out only when both hints are known and agree; otherwise the
            // crosshair is shown from both sides.
            int sign = frontSign != 0 && frontSign == triggerSign ? frontSign : 0;
            if (!cup.CrosshairLogged && SelfSortingStoragePLUS.VerboseLogging.Value)
            {
                cup.CrosshairLogged = true;
                SelfSortingStoragePLUS.Logger.LogInfo(
                    $"[StandIns] Crosshair area: {acrossMax - acrossMin:F2} x {upMax - upMin:F2} m, normal {normal.ToString("F2")}; " +
                    $"front side hints: labels {frontSign}, trigger {triggerSign} " +
                    $"({(sign != 0 ? "the back side is left out" : "shown from both sides")}).");
            }
            region = new FrontRegion(center, across, up, normal, acrossMin, acrossMax, upMin, upMax, sign);
            return true;
        }

        /// <summary>
        /// Uses the interact trigger's own collider, or else the first one among its children,
        /// inactive children included.
        /// </summary>
        static Collider FrontCollider(SmartCupboard cupboard)
        {
            InteractTrigger trigger = cupboard.triggerScript;
            if (trigger == null) return null;
            Collider collider = trigger.GetComponent<Collider>();
            return collider != null ? collider : trigger.GetComponentInChildren<Collider>(true);
        }

        static readonly Color HighlightColor = new Color(0, 0, 1f);
        /// <summary>
        /// Shared corner scratch buffer, overwritten for every collider drawn.
        /// </summary>
        static readonly Vector3[] BoxCornerBuffer = new Vector3[8];

        /// <summary>
        /// Called once per frame for a cupboard with a Cup. The order matters: DrawHoverHighlight
        /// sets HoveredSlot, which the text outline and the swap controls read afterwards.
        /// </summary>
        internal static void DrawOverlays(SmartCupboard cupboard)
        {
            if (!Enabled || !Cups.TryGetValue(cupboard, out Cup cup)) return;
            SyncTextMode(cup);
            DrawHoverHighlight(cupboard, cup);
            UpdateTextStandIns(cupboard, cup);
            UpdateCrosshair(cupboard, cup);
            UpdateSwapControls(cupboard, cup);
        }

        static void DrawHoverHighlight(SmartCupboard cupboard, Cup cup)
        {
            cup.Highlight ??= new BoxLines(cupboard.transform, HighlightColor, "SSSPLUS_HoverBox");
            BoxLines lines = cup.Highlight;
            lines.Begin();
            cup.HoveredSlot = -1;
            try
            {
                int slot = cup.LastAimSent;
                if (slot < 0 || slot >= cupboard.placePositions.Length || !cup.StandIns.TryGetValue(slot, out StandIn standIn) || standIn.Root == null) return;
                GrabbableObject real = FindRealItem(cupboard.placePositions[slot], standIn.Root.transform);
                if (real == null) return;
                if (!standIn.IsText)
                {
                    foreach (Collider collider in real.GetComponents<Collider>())
                    {
                        if (collider == null || !collider.enabled) continue;
                        // The shape together with its own orientation, so the outline hugs the item
                        // rather than following the rotation the collider itself ignores.
                        if (collider is BoxCollider box)
                            FillBoxCorners(box.transform, box.center, box.size);
                        else
                            FillBoundsCorners(collider.bounds);
                        lines.Draw(BoxCornerBuffer);
                    }
                }
                cup.HoveredSlot = slot;
            }
            finally
            {
                lines.End();
            }
        }

        /// <summary>
        /// Fills the eight corners in the same order as FillBoundsCorners: 0 to 3 go round the
        /// lower face and 4 to 7 lie directly above them.
        /// </summary>
        static void FillBoxCorners(Transform transform, Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            BoxCornerBuffer[0] = transform.TransformPoint(center + new Vector3(-e.x, -e.y, -e.z));
            BoxCornerBuffer[1] = transform.TransformPoint(center + new Vector3(e.x, -e.y, -e.z));
            BoxCornerBuffer[2] = transform.TransformPoint(center + new Vector3(e.x, -e.y, e.z));
            BoxCornerBuffer[3] = transform.TransformPoint(center + new Vector3(-e.x, -e.y, e.z));
            BoxCornerBuffer[4] = transform.TransformPoint(center + new Vector3(-e.x, e.y, -e.z));
            BoxCornerBuffer[5] = transform.TransformPoint(center + new Vector3(e.x, e.y, -e.z));
            BoxCornerBuffer[6] = transform.TransformPoint(center + new Vector3(e.x, e.y, e.z));
            BoxCornerBuffer[7] = transform.TransformPoint(center + new Vector3(-e.x, e.y, e.z));
        }

        /// <summary>
        /// Axis-aligned corners of world bounds, used for any collider that is not a box.
        /// </summary>
        static void FillBoundsCorners(Bounds bounds)
        {
            Vector3 a = bounds.min;
            Vector3 b = bounds.max;
            BoxCornerBuffer[0] = new Vector3(a.x, a.y, a.z);
            BoxCornerBuffer[1] = new Vector3(b.x, a.y, a.z);
            BoxCornerBuffer[2] = new Vector3(b.x, a.y, b.z);
            BoxCornerBuffer[3] = new Vector3(a.x, a.y, b.z);
            BoxCornerBuffer[4] = new Vector3(a.x, b.y, a.z);
            BoxCornerBuffer[5] = new Vector3(b.x, b.y, a.z);
            BoxCornerBuffer[6] = new Vector3(b.x, b.y, b.z);
            BoxCornerBuffer[7] = new Vector3(a.x, b.y, b.z);
        }

        // -------------------------------------------------------------------------- networking

        static void EnsureNet()
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager messaging = network != null ? network.CustomMessagingManager : null;
            if (messaging == null || messaging == RegisteredMessaging) return;
            try
            {
                messaging.RegisterNamedMessageHandler(StateMessage, OnStateMessage);
                messaging.RegisterNamedMessageHandler(HelloMessage, OnHelloMessage);
                messaging.RegisterNamedMessageHandler(AimMessage, OnAimMessage);
                messaging.RegisterNamedMessageHandler(PoseMessage, OnPoseMessage);
                messaging.RegisterNamedMessageHandler(SwapMessage, OnSwapMessage);
                SelfSortingStoragePLUS.Logger.LogInfo("[StandIns] Network handlers registered.");
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogError("[StandIns] Could not register network handlers: " + e);
            }
            RegisteredMessaging = messaging;
        }

        // A new lobby replaces the messaging manager instance; the handlers belonged to the old one.
        static CustomMessagingManager RegisteredMessaging;

        /// <summary>
        /// Writes a single string into a temporary buffer sized for it. Fragmented, sequenced
        /// reliable delivery lets a long pose payload exceed one packet and keeps messages in
        /// order. Returns false when there is no messaging manager or the send throws.
        /// </summary>
        static bool SendString(string messageName, ulong clientId, string payload)
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager messaging = network != null ? network.CustomMessagingManager : null;
            if (messaging == null) return false;
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(payload), Allocator.Temp))
                {
                    writer.WriteValueSafe(payload);
                    messaging.SendNamedMessage(messageName, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
                    return true;
                }
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not send '" + messageName + "': " + e.Message);
                return false;
            }
        }

        // "slot|valid|real|quantity|id"
        static string EncodeState(int slot, SlotState state)
        {
            return slot + "|" + (state.Valid ? 1 : 0) + "|" + (state.Real ? 1 : 0) + "|" + state.Quantity + "|" + state.Id;
        }

        static bool TryDecodeState(string payload, out int slot, out SlotState state)
        {
            slot = -1;
            state = SlotState.Empty;
            // A split limited to 5 parts keeps any '|' inside the id in the last part.
            string[] parts = payload.Split('|', 5);
            if (parts.Length < 5 || !int.TryParse(parts[0], out slot) || !int.TryParse(parts[3], out int quantity)) return false;
            state = new SlotState(parts[1] == "1", parts[4], quantity, parts[2] == "1");
            return true;
        }

        /// <summary>
        /// Sent to every connected client except the host itself, whose own Desired was already set
        /// by PublishIfChanged.
        /// </summary>
        static void BroadcastState(int slot, SlotState state)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            string payload = EncodeState(slot, state);
            foreach (ulong clientId in network.ConnectedClientsIds)
            {
                if (clientId != NetworkManager.ServerClientId) SendString(StateMessage, clientId, payload);
            }
        }

        static void SendFullState(ulong clientId, Cup cup)
        {
            foreach (KeyValuePair<int, SlotState> entry in cup.LastSent)
            {
                if (entry.Value.Valid) SendString(StateMessage, clientId, EncodeState(entry.Key, entry.Value));
            }
        }

        /// <summary>
        /// Stores the decoded state for the next Update to apply. When no Cup exists yet it is
        /// parked in PendingStates, and a later message for the same slot replaces it.
        /// </summary>
        static void OnStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload);
                if (!TryDecodeState(payload, out int slot, out SlotState state)) return;
                Cup cup = CurrentCup;
                if (cup == null)
                {
                    PendingStates[slot] = state;
                    return;
                }
                cup.Desired[slot] = state;
                cup.DesiredDirty = true;
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Bad state message: " + e.Message);
            }
        }

        // Roundtrip-exact decimal text for poses ('R' format, invariant culture).
        static string F(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ten comma-separated values: position x,y,z, rotation x,y,z,w, scale x,y,z.
        /// </summary>
        static string EncodeTransform(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return F(position.x) + "," + F(position.y) + "," + F(position.z) + ","
                 + F(rotation.x) + "," + F(rotation.y) + "," + F(rotation.z) + "," + F(rotation.w) + ","
                 + F(scale.x) + "," + F(scale.y) + "," + F(scale.z);
        }

        /// <summary>
        /// Fails on fewer than ten values or any unparsable one; values past the tenth are ignored.
        /// </summary>
        static bool TryParseTransform(string text, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = default;
            rotation = Quaternion.identity;
            scale = Vector3.one;
            string[] parts = text.Split(',');
            if (parts.Length < 10) return false;
            float[] values = new float[10];
            for (int i = 0; i < 10; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            }
            position = new Vector3(values[0], values[1], values[2]);
            rotation = new Quaternion(values[3], values[4], values[5], values[6]);
            scale = new Vector3(values[7], values[8], values[9]);
            return true;
        }

        // "slot|id\u001Eposition,rotation(4),scale\u001Eparentquat(4)[\u001Eparts...]"
        // Each extra part is "path<US>visible<US>position,rotation(4),scale".
        static string EncodePose(string key, PoseOverride pose)
        {
            StringBuilder sb = new StringBuilder();
            // The first record holds the whole pose key "slot|id".
            sb.Append(key).Append(RecordSeparator);
            sb.Append(EncodeTransform(pose.Position, pose.Rotation, pose.Scale)).Append(RecordSeparator);
            sb.Append(F(pose.ParentRotation.x) + "," + F(pose.ParentRotation.y) + "," + F(pose.ParentRotation.z) + "," + F(pose.ParentRotation.w));
            if (pose.Parts != null)
            {
                foreach (PartPose part in pose.Parts)
                {
                    sb.Append(RecordSeparator).Append(part.Path).Append(FieldSeparator).Append(part.Visible ? '1' : '0').Append(FieldSeparator)
                        .Append(EncodeTransform(part.Position, part.Rotation, part.Scale));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The key, the main transform and the parent rotation must all parse or the whole pose is
        /// rejected. A malformed part record is skipped and the rest are kept.
        /// </summary>
        static bool TryDecodePose(string payload, out string key, out PoseOverride pose)
        {
            key = string.Empty;
            pose = default;
            string[] parts = payload.Split(RecordSeparator);
            if (parts.Length < 3) return false;
            if (!TryParseTransform(parts[1], out Vector3 pos, out Quaternion rot, out Vector3 scale)) return false;
            string[] parent = parts[2].Split(',');
            if (parent.Length < 4) return false;
            if (!float.TryParse(parent[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
                || !float.TryParse(parent[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float py)
                || !float.TryParse(parent[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float pz)
                || !float.TryParse(parent[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float pw)) return false;
            List<PartPose> partList = new List<PartPose>();
            for (int i = 3; i < parts.Length; i++)
            {
                string[] f = parts[i].Split(FieldSeparator);
                if (f.Length < 3) continue;
                if (!TryParseTransform(f[2], out Vector3 ppos, out Quaternion prot, out Vector3 pscale)) continue;
                partList.Add(new PartPose(f[0], f[1] == "1", ppos, prot, pscale));
            }
            key = parts[0];
            pose = new PoseOverride(pos, rot, scale, new Quaternion(px, py, pz, pw), partList.ToArray());
            return true;
        }

        // Stores a pose (measured here or host-sent) and rebuilds a stand-in that is already shown
        // so the new pose applies immediately; the host additionally sends the same pose to every
        // client.
        static void SetPoseOverride(string key, PoseOverride pose, bool broadcast)
        {
            PoseOverrides[key] = pose;
            if (TrySplitPoseKey(key, out int slot, out string id)) RebuildStandIn(slot, id);
            NetworkManager network = NetworkManager.Singleton;
            if (!broadcast || network == null || !network.IsServer) return;
            string payload = EncodePose(key, pose);
            foreach (ulong clientId in network.ConnectedClientsIds)
            {
                if (clientId != NetworkManager.ServerClientId) SendString(PoseMessage, clientId, payload);
            }
        }

        /// <summary>
        /// Stored with broadcast off, so a received pose is never sent back out.
        /// </summary>
        static void OnPoseMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload);
                if (TryDecodePose(payload, out string key, out PoseOverride pose)) SetPoseOverride(key, pose, false);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Bad pose message: " + e.Message);
            }
        }

        /// <summary>
        /// On the host, or without networking, it reports success without sending, which lets
        /// UpdatePostfix mark the hello as done.
        /// </summary>
        static bool SendHello()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.IsServer) return true;
            return SendString(HelloMessage, NetworkManager.ServerClientId, "hello");
        }

        /// <summary>
        /// The host handles its own aim directly under the server client id instead of messaging
        /// itself; clients send the slot as plain text.
        /// </summary>
        static void SendAim(int slot)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null) return;
            if (network.IsServer)
            {
                HandleAim(NetworkManager.ServerClientId, slot);
            }
            else
            {
                SendString(AimMessage, NetworkManager.ServerClientId, slot.ToString());
            }
        }

        /// <summary>
        /// Same routing as SendAim: local handling on the host, "from|to" text from a client.
        /// </summary>
        static void SendSwap(int from, int to)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null) return;
            if (network.IsServer)
            {
                HandleSwap(NetworkManager.ServerClientId, from, to);
            }
            else
            {
                SendString(SwapMessage, NetworkManager.ServerClientId, from + "|" + to);
            }
        }

        /// <summary>
        /// Accepts only exactly two integers.
        /// </summary>
        static void OnSwapMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload);
                string[] parts = payload.Split('|');
                if (parts.Length == 2 && int.TryParse(parts[0], out int from) && int.TryParse(parts[1], out int to))
                    HandleSwap(senderClientId, from, to);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Bad swap message: " + e.Message);
            }
        }

        /// <summary>
        /// Answers a client's hello with a full snapshot of slot states followed by every stored
        /// pose. It is ignored unless the current cupboard is the host's.
        /// </summary>
        static void OnHelloMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // The snapshot must describe every slot as it is now, not as of the last reconcile,
                // which is up to 200 ms old.
                SmartCupboardGuard(out Cup cup, out SmartCupboard cupboard);
                if (cup == null || cupboard == null) return;
                Reconcile(cupboard, cup);
                SendFullState(senderClientId, cup);
                // Poses too, so a joining client starts from this ship's own measurements.
                foreach (KeyValuePair<string, PoseOverride> entry in PoseOverrides)
                    SendString(PoseMessage, senderClientId, EncodePose(entry.Key, entry.Value));
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Bad hello message: " + e.Message);
            }
        }

        /// <summary>
        /// Non-numeric text is dropped; a valid number, including -1, goes to HandleAim.
        /// </summary>
        static void OnAimMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload);
                if (!int.TryParse(payload, out int slot)) return;
                HandleAim(senderClientId, slot);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Bad aim message: " + e.Message);
            }
        }

        /// <summary>
        /// Gives both outputs only when the current cupboard exists and this side is its server;
        /// otherwise both are null, so every host handler returns early on clients.
        /// </summary>
        static void SmartCupboardGuard(out Cup cup, out SmartCupboard cupboard)
        {
            cup = null;
            cupboard = null;
            SmartCupboard current = CurrentCupboard;
            if (current == null || !current.IsServer || CurrentCup == null) return;
            cupboard = current;
            cup = CurrentCup;
        }

        // --------------------------------------------------------------------- host tick and reconcile

        static void ServerTick(SmartCupboard cupboard, Cup cup, float now)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            bool reconcile = now >= cup.NextReconcile;
            if (reconcile)
            {
                cup.NextReconcile = now + ReconcileSeconds;
                PruneStaleAims(cup, now);
            }

            List<List<SmartMemory.Data>> list = cupboard.memory.ItemList;
            int rowLength = list.Count > 0 ? list[0].Count : 0;
            if (rowLength <= 0) return;

            // The loose-duplicate cleanup runs once, on the first tick after the load grace has
            // ended.
            if (LoadCleanupPending && !LoadGraceActive)
            {
                LoadCleanupPending = false;
                RemoveLooseLoadDuplicates(cupboard);
            }

            for (int row = 0; row < list.Count; row++)
            {
                for (int column = 0; column < list[row].Count; column++)
                {
                    int slot = row * rowLength + column;
                    SmartMemory.Data data = list[row][column];
                    bool valid = data.IsValid() && data.Quantity >= 1;
                    // A tracked item that Unity has destroyed compares equal to null, so its entry
                    // is dropped and the slot counts as having no real item.
                    if (cupboard.placedItems.TryGetValue(slot, out GrabbableObject tracked) && tracked == null) cupboard.placedItems.Remove(slot);
                    bool hasReal = TryGetReal(cupboard, slot, out GrabbableObject item);
                    bool lent = false;

                    if (valid)
                    {
                        // Right after a load only aimed slots get a real item, and nothing is taken
                        // back in.
                        bool loading = LoadGraceActive;
                        bool wantsReal = IsAimedAt(cup, slot, now)
                                      || (!loading && (NeedsRealItem(data.Id) || WantsCalibrationLend(cupboard, cup, slot, data.Id, now)
                                          || KeepRealForSave(cup)));
                        if (wantsReal && !hasReal)
                        {
                            TryMaterialize(cupboard, cup, slot, data, now);
                            // Setting NextReconcile to now makes the next tick publish, by which
                            // point the spawned item is tracked and the slot shows as real.
                            cup.NextReconcile = now;
                        }
                        else if (!wantsReal && hasReal && item != null && !loading)
                        {
                            // Despawning is skipped during the load grace. lent makes the changed
                            // state publish this same frame.
                            Dematerialize(cupboard, slot, item, false);
                            cup.RetryAfter.Remove(slot);
                            hasReal = TryGetReal(cupboard, slot, out _);
                            lent = true;
                        }
                        if (hasReal && !loading) RemoveDuplicateRealItems(cupboard, slot);

                        // A lend that sticks around is fed to the calibration once the item has had
                        // time to settle.
                        if (hasReal)
                        {
                            // Once an item is out, the retry backoff is reset. Calibration waits
                            // until the item has been out for more than 1 s, then samples it every
                            // tick while the pose is still missing.
                            cup.RetryCount.Remove(slot);
                            cup.RetryAfter.Remove(slot);
                            if (!cup.RealSince.TryGetValue(slot, out float since))
                            {
                                cup.RealSince[slot] = now;
                            }
                            else if (now - since > 1f && item != null && NeedsCalibration(cupboard, slot, data.Id))
                            {
                                TryCalibrate(cupboard, cup, slot, data.Id, item);
                            }
                        }
                        else
                        {
                            cup.RealSince.Remove(slot);
                        }
                    }

                    if (reconcile || lent) PublishIfChanged(cup, slot, data, valid, hasReal);
                }
            }
        }

        // Publishes every slot's current state.
        static void Reconcile(SmartCupboard cupboard, Cup cup)
        {
            List<List<SmartMemory.Data>> list = cupboard.memory.ItemList;
            int rowLength = list.Count > 0 ? list[0].Count : 0;
            if (rowLength <= 0) return;
            for (int row = 0; row < list.Count; row++)
            {
                for (int column = 0; column < list[row].Count; column++)
                {
                    int slot = row * rowLength + column;
                    SmartMemory.Data data = list[row][column];
                    bool valid = data.IsValid() && data.Quantity >= 1;
                    bool hasReal = TryGetReal(cupboard, slot, out _);
                    PublishIfChanged(cup, slot, data, valid, hasReal);
                }
            }
        }

        /// <summary>
        /// Compares with the last state sent (Empty when none) and, on a change, records it, sets
        /// it as the host's own desired state and broadcasts it. An unchanged slot sends nothing.
        /// </summary>
        static void PublishIfChanged(Cup cup, int slot, SmartMemory.Data data, bool valid, bool real)
        {
            SlotState state = valid ? new SlotState(true, data.Id, data.Quantity, real) : SlotState.Empty;
            if (!cup.LastSent.TryGetValue(slot, out SlotState old)) old = SlotState.Empty;
            if (state.Equals(old)) return;
            cup.LastSent[slot] = state;
            cup.Desired[slot] = state;
            cup.DesiredDirty = true;
            BroadcastState(slot, state);
        }

        // -------------------------------------- host: measure a real item to make a pose override

        static void TryCalibrate(SmartCupboard cupboard, Cup cup, int slot, string id, GrabbableObject real)
        {
            // Only while the item sits settled on its place, and only once the same pose was seen
            // on two reconciles in a row, so a mid-move sample is not locked in.
            if (real.isHeld || real.isHeldByEnemy || real.heldByPlayerOnServer) return;
            Item itemProperties = real.itemProperties;
            if (itemProperties == null) return;
            if (itemProperties.itemSpawnsOnGround && real.fallTime < 1f) return;
            // An item that has been moved off its place transform, for example picked up and
            // dropped elsewhere, is not measured.
            if (real.transform.parent != cupboard.placePositions[slot]) return;
            // An item pinned onto a text label has its collider and pose changed, so measuring it
            // would record the label's pose instead of the item's.
            if (IsTextModified(real)) return;
            if (!cup.StandIns.TryGetValue(slot, out StandIn standIn) || standIn.Root == null) return;
            Transform realTransform = real.transform;
            Transform standInTransform = standIn.Root.transform;
            if (!LastCalibrationSample.TryGetValue(slot, out (Quaternion rotation, Vector3 position, Vector3 scale) sample)
                || Quaternion.Angle(sample.rotation, realTransform.localRotation) > 0.05f
                || Vector3.Distance(sample.position, realTransform.localPosition) > 0.0005f
                || (sample.scale - realTransform.localScale).sqrMagnitude > 0.000000010f)
            {
                LastCalibrationSample[slot] = (realTransform.localRotation, realTransform.localPosition, realTransform.localScale);
                return;
            }
            LastCalibrationSample.Remove(slot);
            float angleDelta = Quaternion.Angle(realTransform.localRotation, standInTransform.localRotation);
            float positionDelta = Vector3.Distance(realTransform.localPosition, standInTransform.localPosition);
            float scaleDelta = Mathf.Max(
                Mathf.Abs(realTransform.localScale.x - standInTransform.localScale.x),
                Mathf.Abs(realTransform.localScale.y - standInTransform.localScale.y),
                Mathf.Abs(realTransform.localScale.z - standInTransform.localScale.z));
            PartPose[] parts = StandInVisual.CapturePartPoses(real);
            if (SelfSortingStoragePLUS.VerboseLogging.Value)
            {
                SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] Measured '{id}' from a real item ({parts.Length} meshes). The stand-in was off by " +
                    $"{angleDelta:F1} degrees, position {positionDelta:F3}, scale {scaleDelta:F3}. " +
                    $"Real local euler {realTransform.localEulerAngles}, stand-in was {standInTransform.localEulerAngles}.");
            }
            PoseOverride measured = new PoseOverride(realTransform.localPosition, realTransform.localRotation, realTransform.localScale, RelativeToShip(cupboard.placePositions[slot].rotation), parts);
            SetPoseOverride(PoseKey(slot, id), measured, true);
        }

        // Whether this unit still needs a real item lent out to measure its pose; gives up after a
        // while and keeps the calculated pose.
        static bool WantsCalibrationLend(SmartCupboard cupboard, Cup cup, int slot, string id, float now)
        {
            string key = PoseKey(slot, id);
            if (cup.CalibGaveUp.Contains(key) || !NeedsCalibration(cupboard, slot, id))
            {
                cup.CalibStart.Remove(slot);
                return false;
            }
            if (!cup.CalibStart.TryGetValue(slot, out float start))
            {
                cup.CalibStart[slot] = now;
                return true;
            }
            if (now - start > CalibrationGiveUpSeconds)
            {
                cup.CalibGaveUp.Add(key);
                cup.CalibStart.Remove(slot);
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not measure '" + id + "' in slot " + slot + "; its stand-in uses the calculated pose.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// An out-of-range slot or a missing place reports no need, so no lend is requested for it.
        /// </summary>
        static bool NeedsCalibration(SmartCupboard cupboard, int slot, string id)
        {
            if (slot < 0 || slot >= cupboard.placePositions.Length || cupboard.placePositions[slot] == null) return false;
            // Checked against this place's own rotation relative to the ship.
            return !TryGetPoseOverride(slot, id, cupboard.placePositions[slot].rotation, out _);
        }

        // ------------------------------------------------------------------------------ host: aims

        static void HandleAim(ulong clientId, int slot)
        {
            SmartCupboardGuard(out Cup cup, out SmartCupboard cupboard);
            if (cup == null || cupboard == null) return;
            if (slot < 0 || slot >= cupboard.placePositions.Length)
            {
                cup.Aims.Remove(clientId);
                return;
            }
            cup.Aims[clientId] = new AimInfo(slot, Time.unscaledTime);
        }

        /// <summary>
        /// True when any client's aim on this slot is at most AimStaleSeconds old.
        /// </summary>
        static bool IsAimedAt(Cup cup, int slot, float now)
        {
            foreach (AimInfo info in cup.Aims.Values)
            {
                if (info.Slot == slot && now - info.SeenAt <= AimStaleSeconds) return true;
            }
            return false;
        }

        static void PruneStaleAims(Cup cup, float now)
        {
            List<ulong> stale = null;
            foreach (KeyValuePair<ulong, AimInfo> entry in cup.Aims)
            {
                if (now - entry.Value.SeenAt > AimStaleSeconds) (stale ??= new List<ulong>()).Add(entry.Key);
            }
            if (stale == null) return;
            foreach (ulong clientId in stale) cup.Aims.Remove(clientId);
        }

        /// <summary>
        /// Counts only a tracked item whose network object is spawned; a tracked item that is not
        /// yet or no longer spawned reports no real item.
        /// </summary>
        static bool TryGetReal(SmartCupboard cupboard, int slot, out GrabbableObject item)
        {
            item = null;
            if (!cupboard.placedItems.TryGetValue(slot, out GrabbableObject candidate) || candidate == null) return false;
            NetworkObject net = candidate.NetworkObject;
            if (net == null || !net.IsSpawned) return false;
            item = candidate;
            return true;
        }

        // ---------------------------------------------------------------------- lending real items

        static void TryMaterialize(SmartCupboard cupboard, Cup cup, int slot, SmartMemory.Data data, float now)
        {
            if (cup.RetryAfter.TryGetValue(slot, out float next) && now < next) return;
            GrabbableObject orphan = FindOrphan(cupboard, slot, data);
            if (orphan != null)
            {
                // An adopted orphan becomes the tracked item; the 1 s retry delay keeps another
                // one from being adopted or spawned before TryGetReal sees it.
                cupboard.placedItems[slot] = orphan;
                cup.RetryAfter[slot] = now + 1f;
                return;
            }
            int tries = cup.RetryCount.TryGetValue(slot, out int old) ? old : 0;
            cup.RetryCount[slot] = tries + 1;
            cup.RetryAfter[slot] = now + (tries < 3 ? 1.5f : 20f);
            if (data.Values.Count == 0 || data.Saves.Count == 0 || data.States.Count == 0)
            {
                SelfSortingStoragePLUS.Logger.LogWarning($"[StandIns] Slot {slot} ({data.Id}) has no per-item data; cannot lend out a real item.");
                return;
            }
            // SpawnItemPrefix lets SSS's SpawnItem run only while this flag is set.
            Materializing = true;
            try
            {
                SpawnItemMethod.Invoke(cupboard, new object[] { data, slot, true });
            }
            catch (Exception e)
            {
                // Reflection wraps errors in TargetInvocationException, so the inner exception is
                // logged when there is one.
                SelfSortingStoragePLUS.Logger.LogError($"[StandIns] Could not lend out the real item for slot {slot} ({data.Id}): " +
                    $"{((e as TargetInvocationException)?.InnerException ?? e)}");
            }
            finally
            {
                Materializing = false;
            }
        }

        // -------------------------------------------------------------------- item recovery paths

        // After a load: a loose item of a stored slot's type near that slot's place, which no slot
        // tracks, is treated as a leftover the game loaded for a unit that is stored as data.
        static void RemoveLooseLoadDuplicates(SmartCupboard cupboard)
        {
            try
            {
                GrabbableObject[] all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                int removed = 0;
                int index = 0;
                foreach (List<SmartMemory.Data> row in cupboard.memory.ItemList)
                {
                    foreach (SmartMemory.Data data in row)
                    {
                        if (data.IsValid() && data.Quantity >= 1 && index < cupboard.placePositions.Length && cupboard.placePositions[index] != null &&
                            cupboard.placedItems.ContainsKey(index))
                        {
                            string name = NameFromId(data.Id);
                            Vector3 place = cupboard.placePositions[index].position;
                            foreach (GrabbableObject original in all)
                            {
                                if (original == null || original.itemProperties == null || original.itemProperties.itemName != name) continue;
                                if (original.isHeld || original.isHeldByEnemy || original.heldByPlayerOnServer) continue;
                                if (Array.IndexOf(cupboard.placePositions, original.transform.parent) >= 0) continue;
                                if (cupboard.placedItems.ContainsValue(original)) continue;
                                Vector3 itemPosition = original.transform.position;
                                float distance = Vector2.Distance(new Vector2(itemPosition.x, itemPosition.z), new Vector2(place.x, place.z));
                                if (distance > 1.2f || itemPosition.y > place.y + 0.6f || itemPosition.y < place.y - 3f) continue;
                                NetworkObject net = original.NetworkObject;
                                // Deactivated first so it disappears at once; spawned objects are
                                // despawned and destroyed over the network, others destroyed
                                // locally.
                                original.gameObject.SetActive(false);
                                if (net != null && net.IsSpawned) net.Despawn(true); else UnityEngine.Object.Destroy(original.gameObject);
                                removed++;
                            }
                        }
                        index++;
                    }
                }
                SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] After load: removed {removed} loose item(s) that duplicated stored items.");
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not remove loose duplicates after the load: " + e.Message);
            }
        }

        // Any further resting item of the lent item's type on the same place is a duplicate.
        static void RemoveDuplicateRealItems(SmartCupboard cupboard, int slot)
        {
            if (!cupboard.placedItems.TryGetValue(slot, out GrabbableObject item) || item == null || slot < 0 || slot >= cupboard.placePositions.Length
                || cupboard.placePositions[slot] == null) return;
            Transform parent = cupboard.placePositions[slot];
            int removed = 0;
            string name = item.itemProperties != null ? item.itemProperties.itemName : null;
            if (name == null) return;
            // Counts down so that the indices still to be visited stay valid if a removed child
            // leaves the parent during the loop.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GrabbableObject other = parent.GetChild(i).GetComponent<GrabbableObject>();
                if (other == null || other == item || other.isHeld || other.isHeldByEnemy || other.heldByPlayerOnServer || other.itemProperties == null || other.itemProperties.itemName != name) continue;
                NetworkObject net = other.NetworkObject;
                other.gameObject.SetActive(false);
                if (net != null && net.IsSpawned) net.Despawn(true); else UnityEngine.Object.Destroy(other.gameObject);
                removed++;
            }
            if (removed > 0)
            {
                SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] Removed {removed} duplicate '{name}' item(s) from slot {slot}.");
            }
        }

        /// <summary>
        /// Looks for an item of the slot's type parented to the place, within 1 m of it, not held
        /// and not tracked by any slot.
        /// </summary>
        static GrabbableObject FindOrphan(SmartCupboard cupboard, int slot, SmartMemory.Data data)
        {
            if (slot < 0 || slot >= cupboard.placePositions.Length || cupboard.placePositions[slot] == null) return null;
            string name = NameFromId(data.Id);
            Vector3 place = cupboard.placePositions[slot].position;
            foreach (GrabbableObject original in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (original == null || original.isHeld || original.isHeldByEnemy || original.heldByPlayerOnServer) continue;
                if (original.itemProperties == null || original.itemProperties.itemName != name) continue;
                if (original.transform.parent != cupboard.placePositions[slot]) continue;
                if (Vector3.Distance(place, original.transform.position) > 1f) continue;
                if (cupboard.placedItems.ContainsValue(original)) continue;
                return original;
            }
            return null;
        }

        /// <summary>
        /// A held item is left alone. Otherwise its tracking entry is removed first and the item is
        /// despawned or destroyed; with hide set it is deactivated before that, so it vanishes this
        /// frame.
        /// </summary>
        static void Dematerialize(SmartCupboard cupboard, int slot, GrabbableObject item, bool hide)
        {
            if (item.isHeld || item.isHeldByEnemy || item.heldByPlayerOnServer) return;
            cupboard.placedItems.Remove(slot);
            try
            {
                // Called only when the storage mod's quantity cursor tip option is on; failures
                // are ignored so the despawn still happens.
                if (UpdateNetworkQuantityMethod != null && ReadSssBool("quantityCursortipActive", false))
                    UpdateNetworkQuantityMethod.Invoke(cupboard, new object[] { item.NetworkObjectId, true });
            }
            catch
            {
            }
            NetworkObject net = item.NetworkObject;
            if (hide) item.gameObject.SetActive(false);
            if (net != null && net.IsSpawned) net.Despawn(true); else UnityEngine.Object.Destroy(item.gameObject);
        }

        /// <summary>
        /// Copies placedItems first, because Dematerialize removes entries while the loop runs.
        /// </summary>
        static void DematerializeAll(bool hide)
        {
            SmartCupboard cupboard = CurrentCupboard;
            if (cupboard == null || !cupboard.IsServer) return;
            List<KeyValuePair<int, GrabbableObject>> snapshot = new List<KeyValuePair<int, GrabbableObject>>(cupboard.placedItems);
            foreach (KeyValuePair<int, GrabbableObject> entry in snapshot)
            {
                if (entry.Value != null) Dematerialize(cupboard, entry.Key, entry.Value, hide);
            }
        }

        // -------------------------------------------------------------------- patched game methods

        // The cupboard only takes an item that already has a stack in it.
        static bool FullPrefix(SmartCupboard __instance, PlayerControllerB player, ref bool __result)
        {
            if (!Enabled) return true;
            __result = true;
            try
            {
                GrabbableObject held = player != null ? player.currentlyHeldObjectServer : null;
                if (held == null) return false;
                string id = new SmartMemory.Data(held).Id;
                foreach (List<SmartMemory.Data> row in __instance.memory.ItemList)
                {
                    foreach (SmartMemory.Data data in row)
                    {
                        if (data.IsValid() && string.Equals(data.Id, id, StringComparison.Ordinal))
                        {
                            __result = false;
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Full check failed, treating the cupboard as full: " + e.Message);
            }
            return false;
        }

        // Adds the value of the stored scrap that has no real item out.
        static void ScrapValuePostfix(ref int __result, bool onlyNewScrap)
        {
            if (!Enabled) return;
            try
            {
                StartOfRound round = StartOfRound.Instance;
                SmartCupboard cupboard = CurrentCupboard;
                if (round == null || !round.IsServer || cupboard == null || !cupboard.IsServer) return;
                int index = 0;
                foreach (List<SmartMemory.Data> row in cupboard.memory.ItemList)
                {
                    foreach (SmartMemory.Data data in row)
                    {
                        if (data.IsValid() && !cupboard.placedItems.ContainsKey(index) && IsScrapId(data.Id))
                        {
                            for (int i = 0; i < data.Quantity && i < data.Values.Count && i < data.States.Count; i++)
                            {
                                if (!onlyNewScrap || !data.States[i]) __result += data.Values[i];
                            }
                        }
                        index++;
                    }
                }
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Stored scrap value failed: " + e.Message);
            }
        }

        /// <summary>
        /// Looks the id up and checks the item's isScrap flag; an id that can't be resolved is
        /// treated as not scrap.
        /// </summary>
        static bool IsScrapId(string id)
        {
            Item item = ResolveItem(id);
            return item != null && item.isScrap;
        }

        /// <summary>
        /// Despawns every lent item, hidden at once, before the sweep runs, then spawns stored
        /// scrap for a team wipe. Each step has its own try so that a failure in one does not skip
        /// the other.
        /// </summary>
        static void SweepPrefix(bool despawnAllItems)
        {
            if (!Enabled) return;
            try
            {
                DematerializeAll(true);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not clear real items before the sweep: " + e.Message);
            }
            try
            {
                ExposeStoredScrapOnWipe(despawnAllItems);
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not expose stored scrap on a team wipe: " + e);
            }
        }

        // On a team wipe the stored scrap is spawned next to the cupboard so the game's sweep
        // decides its fate like any other scrap in the ship.
        static void ExposeStoredScrapOnWipe(bool despawnAllItems)
        {
            ExposedStacks.Clear();
            ExposedCupboard = null;
            if (despawnAllItems || SelfSortingStoragePLUS.TeamWipeScrap.Value != default) return;
            StartOfRound round = StartOfRound.Instance;
            SmartCupboard cupboard = CurrentCupboard;
            if (round == null || !round.IsServer || !round.allPlayersDead || cupboard == null || !cupboard.IsServer) return;
            int spawned = 0;
            int row = 0;
            foreach (List<SmartMemory.Data> items in cupboard.memory.ItemList)
            {
                for (int column = 0; column < items.Count; column++)
                {
                    SmartMemory.Data data = items[column];
                    if (!data.IsValid() || !IsScrapId(data.Id)) continue;
                    Item item = ResolveItem(data.Id);
                    if (item == null || item.spawnPrefab == null) continue;
                    ExposedStack stack = new ExposedStack(data, row, column, items.Count);
                    for (int i = 0; i < data.Quantity; i++)
                    {
                        // A unit past the end of the value or save list takes the first entry, or
                        // 0 when the list is empty.
                        int value = i < data.Values.Count ? data.Values[i] : (data.Values.Count > 0 ? data.Values[0] : 0);
                        int save = i < data.Saves.Count ? data.Saves[i] : (data.Saves.Count > 0 ? data.Saves[0] : 0);
                        GrabbableObject exposed = SpawnExposedScrap(cupboard, item, value, save, spawned);
                        stack.Units.Add(new ExposedUnit(exposed, value, save));
                        if (exposed != null) spawned++;
                    }
                    ExposedStacks.Add(stack);
                }
                row++;
            }
            if (ExposedStacks.Count > 0)
            {
                ExposedCupboard = cupboard;
                SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] Team wipe: put {spawned} stored scrap item(s) from {ExposedStacks.Count} slot(s) through the sweep.");
            }
        }

        /// <summary>
        /// Spawns one stored unit as a ship item at a free spot with a random yaw, marks it as
        /// inside the ship and gives it its value and save data. Returns null and destroys the
        /// object if the prefab lacks a GrabbableObject or NetworkObject.
        /// </summary>
        static GrabbableObject SpawnExposedScrap(SmartCupboard cupboard, Item item, int value, int save, int index)
        {
            Transform ship = StartOfRound.Instance.elevatorTransform;
            Vector3 position = FindExposePosition(cupboard, index);
            Quaternion rotation = Quaternion.Euler(item.restingRotation.x, UnityEngine.Random.Range(0f, 360f), item.restingRotation.z);
            GameObject spawned = UnityEngine.Object.Instantiate(item.spawnPrefab, position, rotation, ship);
            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            NetworkObject net = spawned.GetComponent<NetworkObject>();
            if (grabbable == null || net == null)
            {
                UnityEngine.Object.Destroy(spawned);
                return null;
            }
            grabbable.isInElevator = true;
            grabbable.isInShipRoom = true;
            grabbable.SetScrapValue(value);
            if (item.saveItemVariable) grabbable.LoadItemSaveData(save);
            net.Spawn(false);
            return grabbable;
        }

        // A free spot on the floor in a ring around the cupboard, widening every eight items.
        static Vector3 FindExposePosition(SmartCupboard cupboard, int index)
        {
            Bounds bounds = new Bounds(cupboard.transform.position, Vector3.zero);
            foreach (Collider collider in cupboard.GetComponentsInChildren<Collider>())
            {
                if (!collider.isTrigger) bounds.Encapsulate(collider.bounds);
            }
            float floor = bounds.min.y;
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.55f + 0.2f * (index / 8);
            for (int i = 0; i < 8; i++)
            {
                float angle = (index + i) * 45f;
                Vector3 candidate = new Vector3(bounds.center.x, floor + 0.5f, bounds.center.z) + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
                // A spot is taken when a 0.25 m sphere there hits nothing and a downward ray finds
                // ground within 1.5 m; the item is placed 0.3 m above that point.
                if (!Physics.CheckSphere(candidate, 0.25f, 268437760, QueryTriggerInteraction.Ignore)
                    && Physics.Raycast(candidate, Vector3.down, out RaycastHit hit, 1.5f, 268437760, QueryTriggerInteraction.Ignore))
                {
                    return hit.point + Vector3.up * 0.3f;
                }
            }
            // When none of the eight spots fits, the item is placed 0.5 m above the top of the
            // cupboard.
            return new Vector3(bounds.center.x, bounds.max.y + 0.5f, bounds.center.z);
        }

        /// <summary>
        /// Every sweep marks AfterSweep, which keeps real items out until the next orbit is over
        /// (see KeepRealForSave). Exposed stacks are resolved and then cleared even if resolving
        /// throws.
        /// </summary>
        static void WipePostfix(bool despawnAllItems)
        {
            if (!Enabled) return;
            SmartCupboardGuard(out Cup cup, out _);
            if (cup != null) cup.AfterSweep = true;
            if (ExposedStacks.Count == 0) return;
            try
            {
                ResolveExposedStacks();
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not finish the team wipe for the stored scrap: " + e);
            }
            finally
            {
                ExposedStacks.Clear();
                ExposedCupboard = null;
            }
        }

        // Takes the exposed scrap that survived the sweep back into its slot as data, and frees the
        // slots of which nothing survived.
        static void ResolveExposedStacks()
        {
            SmartCupboard cupboard = ExposedCupboard;
            if (cupboard == null) return;
            int total = 0;
            int survived = 0;
            int freed = 0;
            foreach (ExposedStack stack in ExposedStacks)
            {
                List<int> values = new List<int>();
                List<int> saves = new List<int>();
                foreach (ExposedUnit unit in stack.Units)
                {
                    total++;
                    GrabbableObject item = unit.Item;
                    bool alive = item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned;
                    if (unit.Spawned && !alive) continue;
                    survived++;
                    if (unit.Spawned && item != null)
                    {
                        values.Add(item.scrapValue);
                        saves.Add(item.itemProperties != null && item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : unit.Save);
                        NetworkObject net = item.NetworkObject;
                        item.gameObject.SetActive(false);
                        if (net != null && net.IsSpawned) net.Despawn(true); else UnityEngine.Object.Destroy(item.gameObject);
                    }
                    else
                    {
                        values.Add(unit.Value);
                        saves.Add(unit.Save);
                    }
                }
                // Recomputes the slot number from the row and row length captured at exposure
                // time.
                int slot = stack.Row * stack.RowLength + stack.Column;
                if (values.Count == 0)
                {
                    cupboard.memory.ItemList[stack.Row][stack.Column] = new SmartMemory.Data();
                    cupboard.memory.Size--;
                    cupboard.placedItems.Remove(slot);
                    freed++;
                }
                else
                {
                    SmartMemory.Data data = stack.Data;
                    data.Values.Clear();
                    data.Values.AddRange(values);
                    data.Saves.Clear();
                    data.Saves.AddRange(saves);
                    data.States.Clear();
                    // Every unit that survived is marked with a true state flag, which
                    // ScrapValuePostfix leaves out when only new scrap is counted.
                    data.States.AddRange(Enumerable.Repeat(true, values.Count));
                    data.Quantity = values.Count;
                }
            }
            SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] Team wipe: {survived} of {total} stored scrap item(s) survived and stay in the cupboard; {freed} slot(s) freed.");
        }

        /// <summary>
        /// Rewrites the counter only for quantities over 99, which FormatQuantity shows as "99+";
        /// smaller quantities keep the text the storage mod wrote.
        /// </summary>
        static void QuantityTextPostfix(SmartCupboard __instance, int spawnIndex, int quantity)
        {
            try
            {
                if (quantity > 99 && spawnIndex >= 0 && spawnIndex < __instance.quantitiesTexts.Length)
                    ShowQuantity(__instance.quantitiesTexts[spawnIndex], quantity);
            }
            catch
            {
            }
        }

        // Items can be stored while the ship is moving: the check runs as if in orbit.
        static void StoreCheckPrefix(out bool __state)
        {
            StartOfRound round = StartOfRound.Instance;
            __state = round != null && round.inShipPhase;
            if (Enabled && round != null) round.inShipPhase = true;
        }

        static void StoreCheckFinalizer(bool __state)
        {
            StartOfRound round = StartOfRound.Instance;
            if (Enabled && round != null) round.inShipPhase = __state;
        }

        /// <summary>
        /// Diagnostic only, when verbose logging is on: counts the places that had any item child
        /// when the game saved.
        /// </summary>
        static void SavePostfix()
        {
            if (!Enabled || !SelfSortingStoragePLUS.VerboseLogging.Value) return;
            try
            {
                SmartCupboardGuard(out _, out SmartCupboard cupboard);
                if (cupboard == null) return;
                int withReal = 0;
                foreach (Transform place in cupboard.placePositions)
                {
                    if (place != null && HasRealItemChild(place)) withReal++;
                }
                SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] Save: {withReal} slot(s) held a real item when the game saved.");
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Save check failed: " + e.Message);
            }
        }

        /// <summary>
        /// True when any direct child of the place carries a GrabbableObject.
        /// </summary>
        static bool HasRealItemChild(Transform slotTransform)
        {
            for (int i = 0; i < slotTransform.childCount; i++)
            {
                if (slotTransform.GetChild(i).GetComponent<GrabbableObject>() != null) return true;
            }
            return false;
        }

        // Real items stay out while the ship is in orbit (when the game saves) and after an
        // end-of-round sweep until the next orbit is over.
        static bool KeepRealForSave(Cup cup)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return false;
            if (round.inShipPhase)
            {
                cup.SawShipPhase = true;
                return true;
            }
            if (cup.SawShipPhase)
            {
                cup.SawShipPhase = false;
                cup.AfterSweep = false;
            }
            return cup.AfterSweep;
        }

        /// <summary>
        /// Ends the load grace LoadGraceSeconds after the coroutine starts.
        /// </summary>
        static IEnumerator EndLoadGrace()
        {
            yield return new WaitForSeconds(LoadGraceSeconds);
            LoadGraceActive = false;
        }

        /// <summary>
        /// Logs the patch owners of the load and save methods once per session.
        /// </summary>
        static void LogPatchOwners()
        {
            if (patchOwnersLogged) return;
            patchOwnersLogged = true;
            LogPatchOwners(AccessTools.Method(typeof(StartOfRound), "LoadShipGrabbableItems"), "StartOfRound.LoadShipGrabbableItems");
            LogPatchOwners(AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip"), "GameNetworkManager.SaveItemsInShip");
        }

        static void LogPatchOwners(MethodBase original, string label)
        {
            try
            {
                HarmonyLib.Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
                if (info == null)
                {
                    SelfSortingStoragePLUS.Logger.LogInfo("[StandIns] Patches on " + label + ": none.");
                    return;
                }
                List<string> parts = new List<string>();
                AddPatchOwners(parts, "prefix", info.Prefixes);
                AddPatchOwners(parts, "postfix", info.Postfixes);
                AddPatchOwners(parts, "transpiler", info.Transpilers);
                AddPatchOwners(parts, "finalizer", info.Finalizers);
                SelfSortingStoragePLUS.Logger.LogInfo("[StandIns] Patches on " + label + ": " + string.Join("; ", parts) + ".");
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not list patches on " + label + ": " + e.Message);
            }
        }

        /// <summary>
        /// One entry per patch, giving its kind, owner and declaring method.
        /// </summary>
        static void AddPatchOwners(List<string> parts, string kind, IEnumerable<Patch> patches)
        {
            foreach (Patch patch in patches)
            {
                parts.Add(kind + " by " + patch.owner + " (" + patch.PatchMethod.DeclaringType?.Name + "." + patch.PatchMethod.Name + ")");
            }
        }

        /// <summary>
        /// Host only. It starts the load grace and queues the duplicate cleanup. It also clears
        /// stored poses so they are measured again. The coroutine runs on the plugin instance,
        /// which does not depend on the cupboard object. With verbose logging it also logs load
        /// checks.
        /// </summary>
        static void LoadPostfix()
        {
            if (!Enabled || StartOfRound.Instance == null || !StartOfRound.Instance.IsServer) return;
            SmartCupboard cupboard = UnityEngine.Object.FindObjectOfType<SmartCupboard>();
            if (cupboard == null) return;
            if (SelfSortingStoragePLUS.VerboseLogging.Value) LogPatchOwners();
            LoadGraceActive = true;
            LoadCleanupPending = true;
            SelfSortingStoragePLUS.Instance.StartCoroutine(EndLoadGrace());
            PoseOverrides.Clear();
            if (SelfSortingStoragePLUS.VerboseLogging.Value)
            {
                LogLoadCheck(cupboard, "at load");
                cupboard.StartCoroutine(LoadCheck(cupboard));
            }
        }

        /// <summary>
        /// The waits add up to checks at 0.8 s, 3 s and 8 s after the load.
        /// </summary>
        static IEnumerator LoadCheck(SmartCupboard cupboard)
        {
            yield return new WaitForSeconds(0.8f);
            LogLoadCheck(cupboard, "0.8 s after load");
            yield return new WaitForSeconds(2.2f);
            LogLoadCheck(cupboard, "3 s after load");
            yield return new WaitForSeconds(5f);
            LogLoadCheck(cupboard, "8 s after load");
        }

        /// <summary>
        /// For each occupied slot, finds the nearest item of the same name that is not parented to
        /// a place. A slot counts as covered when that item is within 1 m, and up to four slots
        /// without one are listed.
        /// </summary>
        static void LogLoadCheck(SmartCupboard cupboard, string when)
        {
            try
            {
                GrabbableObject[] all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                int occupied = 0;
                int nearby = 0;
                int index = 0;
                List<string> missing = new List<string>();
                foreach (List<SmartMemory.Data> row in cupboard.memory.ItemList)
                {
                    foreach (SmartMemory.Data data in row)
                    {
                        if (data.IsValid() && index < cupboard.placePositions.Length && cupboard.placePositions[index] != null)
                        {
                            occupied++;
                            string name = NameFromId(data.Id);
                            Vector3 place = cupboard.placePositions[index].position;
                            float nearest = float.MaxValue;
                            foreach (GrabbableObject item in all)
                            {
                                if (item == null || item.itemProperties == null || item.itemProperties.itemName != name) continue;
                                if (Array.IndexOf(cupboard.placePositions, item.transform.parent) >= 0) continue;
                                nearest = Mathf.Min(nearest, Vector3.Distance(place, item.transform.position));
                            }
                            if (nearest <= 1f)
                                nearby++;
                            else if (missing.Count < 4)
                                missing.Add(name + " nearest " + (nearest == float.MaxValue ? "none" : nearest.ToString("0.00") + " m"));
                        }
                        index++;
                    }
                }
                SelfSortingStoragePLUS.Logger.LogInfo($"[StandIns] Load check ({when}): {all.Length} item(s) in the scene; {nearby} of {occupied} occupied slot(s) have a " +
                    "game-loaded item of their type within 1 m, which is what SelfSortingStorage re-attaches." +
                    (missing.Count > 0 ? " Missing, e.g.: " + string.Join("; ", missing) + "." : string.Empty));
            }
            catch (Exception e)
            {
                SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Load check failed: " + e.Message);
            }
        }

        // ------------------------------------------------------------------------ text stand-ins

        // Turns a stand-in into a label with the item's name, drawn above the slot's quantity.
        internal static void AttachText(StandIn standIn, Item item, SmartCupboard cupboard, Transform slotTransform)
        {
            GameObject textObject = new GameObject("SSSPLUS_StandInText");
            Transform textTransform = textObject.transform;
            textTransform.SetParent(slotTransform, false);
            Vector3 slotScale = slotTransform.lossyScale;
            textTransform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(slotScale.x)),
                1f / Mathf.Max(0.0001f, Mathf.Abs(slotScale.y)), 1f / Mathf.Max(0.0001f, Mathf.Abs(slotScale.z)));
            TextMeshPro text = textObject.AddComponent<TextMeshPro>();
            TMP_FontAsset font = GameFont(cupboard);
            if (font != null) text.font = font;
            text.text = item.itemName;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Bottom;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Overflow;
            text.enableAutoSizing = false;
            text.fontSize = TextFontSize;
            text.isOverlay = false;
            text.rectTransform.pivot = new Vector2(0.5f, 0f);
            text.rectTransform.sizeDelta = new Vector2(TextWidth(cupboard), TextRectHeight);
            // Gives the label a material of its own before the outline is set.
            _ = text.fontMaterial;
            text.outlineWidth = 0.3f;
            text.outlineColor = TextOutlineColor;
            standIn.IsText = true;
            standIn.Text = text;
            standIn.TextHovered = false;
            standIn.TextBoxReady = false;
        }

        /// <summary>
        /// Width is the distance between the first two places times 1.25, clamped to 0.5..1.5 m.
        /// Example: 0.5 m spacing gives 0.625; with fewer than two places the 0.6 default gives
        /// 0.75.
        /// </summary>
        static float TextWidth(SmartCupboard cupboard)
        {
            Transform[] places = cupboard.placePositions;
            float spacing = places.Length >= 2 && places[0] != null && places[1] != null ? Vector3.Distance(places[0].position, places[1].position) : 0.6f;
            return Mathf.Clamp(spacing * 1.25f, 0.5f, 1.5f);
        }

        /// <summary>
        /// Uses the HUD's control tip font, then any quantity label's font, then the TextMeshPro
        /// default.
        /// </summary>
        static TMP_FontAsset GameFont(SmartCupboard cupboard)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud != null && hud.controlTipLines != null && hud.controlTipLines.Length != 0 && hud.controlTipLines[0] != null && hud.controlTipLines[0].font != null)
                return hud.controlTipLines[0].font;
            foreach (TMP_Text label in cupboard.quantitiesTexts)
            {
                if (label != null && label.font != null) return label.font;
            }
            return TMP_Settings.defaultFontAsset;
        }

        // Rebuilds the stand-ins whose kind no longer matches the text setting.
        static void SyncTextMode(Cup cup)
        {
            bool useText = SelfSortingStoragePLUS.UseTextStandIns.Value;
            List<KeyValuePair<int, string>> rebuild = null;
            foreach (KeyValuePair<int, StandIn> entry in cup.StandIns)
            {
                if (entry.Value.IsText == useText) continue;
                (rebuild ??= new List<KeyValuePair<int, string>>()).Add(new KeyValuePair<int, string>(entry.Key, entry.Value.Id));
            }
            if (rebuild == null) return;
            foreach (KeyValuePair<int, string> entry in rebuild) RebuildStandIn(entry.Key, entry.Value);
        }

        static void UpdateTextStandIns(SmartCupboard cupboard, Cup cup)
        {
            foreach (KeyValuePair<int, StandIn> entry in cup.StandIns)
            {
                StandIn standIn = entry.Value;
                if (!standIn.IsText || standIn.Text == null || standIn.Root == null) continue;
                bool active = standIn.Root.activeSelf;
                if (standIn.Text.gameObject.activeSelf != active) standIn.Text.gameObject.SetActive(active);
                if (!active) continue;
                int slot = entry.Key;
                Transform textTransform = standIn.Text.transform;
                // Always above the quantity number, wherever it sits on the model.
                TMP_Text quantity = slot >= 0 && slot < cupboard.quantitiesTexts.Length ? cupboard.quantitiesTexts[slot] : null;
                if (quantity != null)
                    textTransform.SetPositionAndRotation(quantity.transform.position + quantity.transform.up * TextAboveQuantity, quantity.transform.rotation);
                else
                {
                    Transform place = slot >= 0 && slot < cupboard.placePositions.Length ? cupboard.placePositions[slot] : null;
                    textTransform.SetPositionAndRotation((place != null ? place.position : standIn.Root.transform.position) + Vector3.up * TextAboveQuantity, cupboard.transform.rotation);
                }
                EnsureTextBox(standIn);
                bool hovered = cup.HoveredSlot == slot;
                if (hovered != standIn.TextHovered)
                {
                    standIn.TextHovered = hovered;
                    standIn.Text.outlineColor = hovered ? TextHoverOutlineColor : TextOutlineColor;
                }
            }
        }

        /// <summary>
        /// Measures the rendered text once. When the text has no size yet (under 2 cm), a box as
        /// wide as the rect and 0.18 m tall stands in. The stored box is centred in the label's
        /// plane, with the padding on each side and the fixed depth.
        /// </summary>
        static void EnsureTextBox(StandIn standIn)
        {
            if (standIn.TextBoxReady || standIn.Text == null) return;
            TextMeshPro tmp = standIn.Text;
            tmp.ForceMeshUpdate();
            Bounds bounds = tmp.textBounds;
            Vector3 s = bounds.size;
            Vector3 c = bounds.center;
            if (s.x < 0.02f || s.y < 0.02f)
            {
                s = new Vector3(tmp.rectTransform.sizeDelta.x, 0.18f, 0f);
                c = new Vector3(0f, s.y * 0.5f, 0f);
            }
            standIn.TextBoxCenter = new Vector3(c.x, c.y, 0f);
            // 4 cm of padding is added on each side, and the box is 12 cm deep for aiming and for
            // the item's collider.
            standIn.TextBoxSize = new Vector3(s.x + 2f * TextBoxPadding, s.y + 2f * TextBoxPadding, TextBoxDepth);
            standIn.TextBoxReady = true;
        }

        // Moves a text stand-in's real item onto the label and keeps it settled there; an item
        // with an original scale gets the label's box as its collider. Returns whether that was
        // done.
        static bool PinToTextBox(Transform slotTransform, Transform itemTransform, GrabbableObject item, StandIn standIn)
        {
            if (standIn.Text == null || !standIn.TextBoxReady) return false;
            Transform textTransform = standIn.Text.transform;
            itemTransform.SetPositionAndRotation(textTransform.TransformPoint(standIn.TextBoxCenter), textTransform.rotation);
            bool fullSize = item.originalScale != Vector3.zero;
            if (fullSize)
            {
                Vector3 slotScale = slotTransform.lossyScale;
                itemTransform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(slotScale.x)),
                    1f / Mathf.Max(0.0001f, Mathf.Abs(slotScale.y)), 1f / Mathf.Max(0.0001f, Mathf.Abs(slotScale.z)));
                BoxCollider collider = item.GetComponent<BoxCollider>();
                if (collider != null)
                {
                    if (!ColliderBackups.TryGetValue(collider, out _)) ColliderBackups.Add(collider, new ColliderBackup { Center = collider.center, Size = collider.size });
                    collider.center = Vector3.zero;
                    collider.size = standIn.TextBoxSize;
                }
            }
            item.startFallingPosition = itemTransform.localPosition;
            item.targetFloorPosition = itemTransform.localPosition;
            item.fallTime = 1f;
            item.reachedFloorTarget = true;
            item.hasHitGround = true;
            return fullSize;
        }

        /// <summary>
        /// Puts back the BoxCollider size and centre saved by PinToTextBox and forgets the backup;
        /// an item without a backup is left unchanged.
        /// </summary>
        static void RestoreTextCollider(GrabbableObject item)
        {
            BoxCollider collider = item.GetComponent<BoxCollider>();
            if (collider != null && ColliderBackups.TryGetValue(collider, out ColliderBackup backup))
            {
                collider.center = backup.Center;
                collider.size = backup.Size;
                ColliderBackups.Remove(collider);
            }
        }

        /// <summary>
        /// True while the item's BoxCollider still carries the label box, which TryCalibrate uses
        /// to skip measuring it.
        /// </summary>
        static bool IsTextModified(GrabbableObject item)
        {
            BoxCollider collider = item.GetComponent<BoxCollider>();
            return collider != null && ColliderBackups.TryGetValue(collider, out _);
        }

        static readonly Color32 TextOutlineColor = new Color32(0, 0, 0, 255);
        static readonly Color32 TextHoverOutlineColor = new Color32(0, 0, 255, 255);
        /// <summary>
        /// Original BoxCollider shapes keyed by collider. The weak table drops an entry when its
        /// collider object is collected.
        /// </summary>
        static readonly ConditionalWeakTable<BoxCollider, ColliderBackup> ColliderBackups = new ConditionalWeakTable<BoxCollider, ColliderBackup>();

        sealed class Cup
        {
            public float CreatedAt;
            public bool HelloSent;
            public bool PinnerAdded;
            public bool ReportedShowing;
            public BoxLines Highlight;
            public bool AfterSweep;
            public bool SawShipPhase;
            public int[] ReadingOrder;
            public int[] OrderIndex;
            public bool TipShown;
            public GrabbableObject TipHeld;
            public string TipText = string.Empty;
            public bool DesiredDirty;
            public bool CrosshairLogged;
            /// <summary>
            /// Slot whose real item is outlined this frame, or -1; set by DrawHoverHighlight and
            /// read by the text outline and the swap controls.
            /// </summary>
            public int HoveredSlot = -1;
            /// <summary>
            /// Last slot this side reported as aimed at, or -1; also used as "a slot is aimed at"
            /// by the handover, highlight and crosshair code.
            /// </summary>
            public int LastAimSent = -1;
            public float LastAimSentAt;
            /// <summary>
            /// Starts at -10 so the first swap on the host passes the cooldown check right away.
            /// </summary>
            public float LastSwapAt = -10f;
            public float NextReconcile;
            /// <summary>
            /// When the handover to the real item began, per slot this client aims at.
            /// </summary>
            public readonly Dictionary<int, float> HandoverSince = new Dictionary<int, float>();
            public readonly Dictionary<int, List<Renderer>> HiddenReal = new Dictionary<int, List<Renderer>>();
            public readonly Dictionary<int, List<GameObject>> HiddenScanNodes = new Dictionary<int, List<GameObject>>();
            /// <summary>
            /// Calibration timer per slot, and the "slot|id" keys whose measurement was given up.
            /// </summary>
            public readonly Dictionary<int, float> CalibStart = new Dictionary<int, float>();
            public readonly HashSet<string> CalibGaveUp = new HashSet<string>();
            /// <summary>
            /// Desired holds states received or published, Applied what ApplySlot last built from
            /// them, and LastSent (host) what was last broadcast per slot.
            /// </summary>
            public readonly Dictionary<int, SlotState> Desired = new Dictionary<int, SlotState>();
            public readonly Dictionary<int, SlotState> Applied = new Dictionary<int, SlotState>();
            public readonly Dictionary<int, StandIn> StandIns = new Dictionary<int, StandIn>();
            public readonly Dictionary<int, SlotState> LastSent = new Dictionary<int, SlotState>();
            /// <summary>
            /// Latest aim report per client id.
            /// </summary>
            public readonly Dictionary<ulong, AimInfo> Aims = new Dictionary<ulong, AimInfo>();
            /// <summary>
            /// Earliest next lend attempt and the number of attempts per slot, for the backoff in
            /// TryMaterialize.
            /// </summary>
            public readonly Dictionary<int, float> RetryAfter = new Dictionary<int, float>();
            public readonly Dictionary<int, int> RetryCount = new Dictionary<int, int>();
            /// <summary>
            /// When each slot's current real item was first seen; calibration starts 1 s after
            /// that.
            /// </summary>
            public readonly Dictionary<int, float> RealSince = new Dictionary<int, float>();
        }

        /// <summary>
        /// One stored scrap unit exposed during a team wipe. Spawned is false when spawning failed;
        /// such a unit keeps its stored value and save.
        /// </summary>
        sealed class ExposedUnit
        {
            public readonly GrabbableObject Item;
            public readonly bool Spawned;
            public readonly int Value;
            public readonly int Save;

            public ExposedUnit(GrabbableObject item, int value, int save)
            {
                Item = item;
                Spawned = item != null;
                Value = value;
                Save = save;
            }
        }

        /// <summary>
        /// The slot's stored data and grid position at the time of the wipe, and its exposed units,
        /// which ResolveExposedStacks folds back into the slot.
        /// </summary>
        sealed class ExposedStack
        {
            public readonly SmartMemory.Data Data;
            public readonly int Row;
            public readonly int Column;
            public readonly int RowLength;
            public readonly List<ExposedUnit> Units = new List<ExposedUnit>();

            public ExposedStack(SmartMemory.Data data, int row, int column, int rowLength)
            {
                Data = data;
                Row = row;
                Column = column;
                RowLength = rowLength;
            }
        }

        /// <summary>
        /// Original centre and size of a BoxCollider resized by PinToTextBox.
        /// </summary>
        sealed class ColliderBackup
        {
            public Vector3 Center;
            public Vector3 Size;
        }
    }
}
