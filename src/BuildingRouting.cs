/*
 * Decides, for the local player placing a piece, whether planting should be left to the Groundwork
 * plugin instead of being handled here. Delegated finds Groundwork through the BepInEx
 * chainloader. When Groundwork's plugin instance differs from the cached one, Delegated resets all
 * state and calls Bind, which turns Groundwork's static methods into delegates and looks up its
 * batch fields and Harmony patch methods. Later answers come from those delegates, the batch
 * fields, and a one-second cached HasPatch check that Groundwork's patches sit on Player's
 * requirement and placement methods. Failures are logged once per binding through Warn.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CraftFrom {
    // Hands planting over to Groundwork when it is loaded and its hooks are in place.
    internal static class BuildingRouting {
        /// <summary>
        /// Chainloader key and Harmony owner id; HasPatch counts only patches carrying this owner.
        /// </summary>
        private const string GroundworkId = "zenritor.Groundwork";
        /// <summary>
        /// How long Delegated reuses a patch check before running it again, unless recheck is
        /// passed.
        /// </summary>
        private const float PatchCacheSeconds = 1f;
        /// <summary>
        /// Plugin instance the current bindings came from; a different instance triggers Reset and
        /// Bind.
        /// </summary>
        private static object provider;
        private static Assembly assembly;
        private static Func<Player, Piece, bool> shared;
        private static Func<Player, Piece, bool> povOwns;
        private static Func<bool> validate;
        private static Func<Piece, bool> blocked;
        private static TryPlanting planting;
        /// <summary>
        /// Groundwork's static shared-batch field; the Player field of its value is read through
        /// pendingPlayer.
        /// </summary>
        private static FieldInfo pending;
        private static FieldInfo pendingPlayer;
        private static FieldInfo placing;
        /// <summary>
        /// Resolved once when the class loads; these are the Player methods HasPatch inspects.
        /// </summary>
        private static readonly MethodInfo Requirements = AccessTools.DeclaredMethod(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) });
        private static readonly MethodInfo Place = AccessTools.DeclaredMethod(typeof(Player), "PlacePiece");
        private static readonly MethodInfo TryPlace = AccessTools.DeclaredMethod(typeof(Player), "TryPlacePiece");
        private static MethodInfo requirementsPatch;
        private static MethodInfo creationPatch;
        private static MethodInfo interceptPatch;
        /// <summary>
        /// Set only as Bind's last step, so a Bind that throws leaves it false and Delegated falls
        /// back to the component test.
        /// </summary>
        private static bool bound;
        private static bool patchesReady;
        private static bool warned;
        private static float patchExpires;

        /// <summary>
        /// Returns true when the piece belongs to Groundwork and this code should not handle it.
        /// The checks run in order. A pending shared batch for this player gives true, and so does
        /// a planting that Groundwork blocks or that OwnsPlanting claims, or a planting made while
        /// a batch is being placed. A non-planting piece gives false. Otherwise UsesSharedMaterials
        /// decides, but only while the contract validates and all three patches are present.
        /// </summary>
        internal static bool Delegated(Player player, Piece piece, bool recheck = false) {
            if (!player || !piece || player != Player.m_localPlayer) return false;
            PluginInfo info;
            // Groundwork is not loaded, so stale bindings are dropped and a later load rebinds
            // from scratch.
            if (!Chainloader.PluginInfos.TryGetValue(GroundworkId, out info)) { Reset(); return false; }
            BaseUnityPlugin instance = info.Instance;
            // Compared by reference, so a replaced plugin instance is rebound; Reset first clears
            // delegates taken from the old assembly.
            if (provider != (object)instance) {
                Reset();
                provider = instance;
                if (instance) try { Bind(instance.GetType().Assembly); } catch (Exception e) { Warn(e.GetBaseException().Message); }
            }
            // Includes inactive children. This component test is the answer whenever bindings are
            // unavailable, so plantable pieces still go to Groundwork if Bind failed.
            bool planned = piece.GetComponentInChildren<Plant>(true) || piece.GetComponentInChildren<Pickable>(true);
            if (!instance || !bound) return planned;
            try {
                var current = pending.GetValue(null);
                // A shared batch started by this player claims every piece until the batch ends.
                if (current != null && pendingPlayer.GetValue(current) == (object)player) return true;
                // The |= keeps the component result, so TryGetPlanting can only add pieces; its
                // spacing output is discarded.
                planned |= planting(piece, out _);
                if (blocked(piece) || povOwns(player, piece)) return true;
                if (planned && (bool)placing.GetValue(null)) return true;
                if (!planned) return false;
                // Harmony lookups run at most once per PatchCacheSeconds unless recheck forces
                // them. Example: a check at 10.0 s sets patchExpires to 11.0, so a call at 10.5
                // reuses patchesReady.
                if (recheck || Time.unscaledTime >= patchExpires) {
                    patchesReady = HasPatch(Requirements, requirementsPatch, true)
                        && HasPatch(Place, creationPatch, true)
                        && HasPatch(TryPlace, interceptPatch, false);
                    patchExpires = Time.unscaledTime + PatchCacheSeconds;
                }
                // Even when Groundwork cannot fund the planting, the piece is still claimed, so it
                // is never planted through this code.
                if (!validate() || !patchesReady) {
                    Warn("the material adapter or its required planting patches are unavailable");
                    return true;
                }
                return shared(player, piece);
            } catch (Exception e) {
                Warn(e.GetBaseException().Message);
                // Falls back to the component test, matching the unbound case.
                return planned;
            }
        }

        /// <summary>
        /// Any missing type or member, or any mismatched signature, throws; Delegated catches it,
        /// warns, and stays unbound.
        /// </summary>
        private static void Bind(Assembly source) {
            const BindingFlags statics = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
            // Matches exact parameter types among declared statics and rejects generic methods or
            // a different return type, so CreateDelegate is never handed an incompatible
            // signature.
            MethodInfo Target(string type, string name, Type result, Type[] arguments) {
                MethodInfo method = source.GetType(type, true).GetMethod(name, statics, null, arguments, null);
                if (method == null || method.IsGenericMethod || method.ReturnType != result) throw new MissingMethodException(type, name);
                return method;
            }
            Type mass = source.GetType("Groundwork.MassPlantingSystem", true);
            shared = (Func<Player, Piece, bool>)Target(mass.FullName, "UsesSharedMaterials", typeof(bool), new[] { typeof(Player), typeof(Piece) }).CreateDelegate(typeof(Func<Player, Piece, bool>));
            validate = (Func<bool>)Target("Groundwork.CraftFromCompatSystem", "ValidateContract", typeof(bool), Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
            planting = (TryPlanting)Target("Groundwork.CultivationSystem", "TryGetPlanting", typeof(bool), new[] { typeof(Piece), typeof(float).MakeByRefType() }).CreateDelegate(typeof(TryPlanting));
            blocked = (Func<Piece, bool>)Target("Groundwork.CultivationSystem", "BlocksPlacement", typeof(bool), new[] { typeof(Piece) }).CreateDelegate(typeof(Func<Piece, bool>));
            povOwns = (Func<Player, Piece, bool>)Target("Groundwork.PathOfValheimanCompatSystem", "OwnsPlanting", typeof(bool), new[] { typeof(Player), typeof(Piece) }).CreateDelegate(typeof(Func<Player, Piece, bool>));
            pending = mass.GetField("_sharedPlantingBatch", statics);
            placing = mass.GetField("_placingBatch", statics);
            pendingPlayer = pending?.FieldType.GetField("Player", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pending == null || placing?.FieldType != typeof(bool) || pendingPlayer?.FieldType != typeof(Player)) throw new MissingFieldException("Groundwork planting operation context changed.");
            Type compat = source.GetType("Groundwork.CraftFromCompatSystem", true);
            // Looked up by name only; a null result is rejected below.
            requirementsPatch = compat.GetMethod("RequirementsTranspiler", statics);
            creationPatch = compat.GetMethod("PlacePieceTranspiler", statics);
            interceptPatch = Target("Groundwork.PlayerTryPlacePieceGroundworkPatch", "Prefix", typeof(bool), new[] { typeof(Player), typeof(Piece), typeof(bool).MakeByRefType() });
            if (requirementsPatch == null || creationPatch == null) throw new MissingMethodException("Groundwork planting payment hooks changed.");
            assembly = source;
            // Negative infinity forces the first Delegated call to run the patch check.
            patchExpires = float.NegativeInfinity;
            bound = true;
        }

        /// <summary>
        /// When transpiler is true it inspects transpilers, otherwise prefixes. A patch counts only
        /// if Groundwork owns it, it is the exact method bound earlier, and its declaring type
        /// lives in the bound assembly.
        /// </summary>
        private static bool HasPatch(MethodInfo target, MethodInfo expected, bool transpiler) {
            ReadOnlyCollection<Patch> patches = transpiler
                ? Harmony.GetPatchInfo(target)?.Transpilers
                : Harmony.GetPatchInfo(target)?.Prefixes;
            return patches != null && patches.Any(p => p.owner == GroundworkId && p.PatchMethod == expected && p.PatchMethod.DeclaringType?.Assembly == assembly);
        }

        private static void Warn(string reason) {
            // Logs once until the next Reset clears warned.
            if (warned) return;
            warned = true;
            Plugin.Log?.LogWarning("Generic chest-funded planting deferred to Groundwork: " + reason + ". Ordinary building remains available.");
        }

        /// <summary>
        /// Also clears warned, so each fresh binding can log one warning.
        /// </summary>
        internal static void Reset() {
            provider = assembly = null;
            shared = null;
            povOwns = null;
            validate = null;
            blocked = null;
            planting = null;
            placing = null;
            pendingPlayer = null;
            pending = null;
            interceptPatch = null;
            creationPatch = null;
            requirementsPatch = null;
            warned = patchesReady = bound = false;
            patchExpires = float.NegativeInfinity;
        }

        /// <summary>
        /// Needed because Func cannot express TryGetPlanting's out parameter.
        /// </summary>
        private delegate bool TryPlanting(Piece piece, out float spacing);
    }
}
