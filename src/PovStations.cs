/*
 * Routes three Path of Valheiman station features through this mod's own checks by patching their
 * methods with Harmony: smelters fed from a chest, a second queued batch on fermenters, and batch
 * cooking. Install sets up the feed group and then the brew group, each in its own try block with
 * its own Harmony instance. When a group fails, only that instance is unpatched, a warning is
 * logged and its installed flag stays false, so every public helper here falls back to native
 * behaviour. For brewing, the cheated flag of a queued item is stored in the station ZDO under
 * CheatedBatch and follows the batch through promotion and drop. Uninstall clears both flags,
 * unpatches all three instances and drops the feed timers.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CraftFrom
{
	internal static class PovStations
	{
		/// <summary>
		/// Each feature gets a separate Harmony instance so that a failure in one group unpatches
		/// only that group.
		/// </summary>
		private static Harmony feedPatches;
		private static Harmony brewPatches;
		private static bool brewInstalled;
		private static Harmony cookPatches;
		/// <summary>
		/// Stays null until InstallBatchCook finishes, so BatchCook returns false until then.
		/// </summary>
		private static Func<bool> batchCook;
		/// <summary>
		/// Built from Fermenter.GetStatus as an expression tree that converts the enum to int,
		/// because the enum type is reached only through reflection.
		/// </summary>
		private static Func<Fermenter, int> nativeStatus;
		private static int fermentingStatus;
		private static int readyStatus;
		/// <summary>
		/// ZDO key holding the m_cheated flag of the item queued as the second batch.
		/// </summary>
		private const string CheatedBatch = "CraftFrom.PoV.QueuedCheated";
		/// <summary>
		/// Prefab of the cheated queued batch, set only while a DropQueue prefix runs; the previous
		/// value travels through __state so that nested calls put it back.
		/// </summary>
		[ThreadStatic]
		private static GameObject cheatedDrop;
		private static Func<Smelter, Container> target;
		private static Func<Smelter, string> key;
		private static Func<Smelter, float> radius;
		private static Func<string, float> setting;
		private static Func<ZNetView, string, bool> built;
		private static Func<Fermenter, Humanoid, ItemDrop.ItemData, bool> queue;
		private static Func<ItemDrop.ItemData, float> power;
		private static Func<ItemDrop.ItemData, float> keep;

		/// <summary>
		/// Becomes true only after every feed patch has been applied.
		/// </summary>
		internal static bool FeedInstalled { get; private set; }

		internal static void Install()
		{
			feedPatches = new Harmony("zenritor.CraftFrom.PoVFeed");
			try
			{
				// Any binding that fails throws into the catch, so the feed group is never left
				// half installed.
				target = PathOfValheiman.Bind<Func<Smelter, Container>>("CraftSmith", "Target");
				key = PathOfValheiman.Bind<Func<Smelter, string>>("CraftSmith", "KeyFor");
				radius = PathOfValheiman.Bind<Func<Smelter, float>>("CraftSmith", "Radius");
				setting = PathOfValheiman.Bind<Func<string, float>>("Tunables", "Of");
				built = PathOfValheiman.Bind<Func<ZNetView, string, bool>>("Built", "Has");
				MethodInfo feedPostfix = PathOfValheiman.Method("CraftSmith+Smelter_Feed", "Postfix", new Type[] { typeof(Smelter) });
				PathOfValheiman.RequireLive(AccessTools.DeclaredMethod(typeof(Smelter), "UpdateSmelter"), feedPostfix);
				// Inserts a call to Feed after Built.Sync inside the feed postfix; see
				// AfterFacilitySync.
				feedPatches.Patch(feedPostfix, transpiler: new HarmonyMethod(typeof(PovStations), nameof(AfterFacilitySync)));
				PathOfValheiman.Recompose(feedPatches, AccessTools.DeclaredMethod(typeof(Smelter), "UpdateSmelter"));
				// Makes the chest target read the creator from the ZDO; see CurrentChestCreator.
				feedPatches.Patch(target.Method, transpiler: new HarmonyMethod(typeof(PovStations), nameof(CurrentChestCreator)));
				FeedInstalled = true;
			}
			catch (Exception ex)
			{
				// FeedInstalled stays false here, so Creator, FeedAccess, Feed and NetworkFeed all
				// take their fallback paths.
				feedPatches.UnpatchSelf();
				Plugin.Log.LogWarning("PoV automatic feed retains its native handler: " + ex.GetBaseException().Message);
			}

			brewPatches = new Harmony("zenritor.CraftFrom.PoVBrew");
			try
			{
				// Bound again because the feed block may have thrown before it assigned this
				// delegate, and Double needs it.
				built = PathOfValheiman.Bind<Func<ZNetView, string, bool>>("Built", "Has");
				MethodInfo getStatus = AccessTools.DeclaredMethod(typeof(Fermenter), "GetStatus");
				// Parsed by name from GetStatus's return type, then compared as ints against
				// nativeStatus.
				fermentingStatus = (int)Enum.Parse(getStatus.ReturnType, "Fermenting");
				readyStatus = (int)Enum.Parse(getStatus.ReturnType, "Ready");
				ParameterExpression fermenter = Expression.Parameter(typeof(Fermenter));
				nativeStatus = Expression.Lambda<Func<Fermenter, int>>(Expression.Convert(Expression.Call(fermenter, getStatus), typeof(int)), fermenter).Compile();
				power = PathOfValheiman.Bind<Func<ItemDrop.ItemData, float>>("Brewing", "Power");
				keep = PathOfValheiman.Bind<Func<ItemDrop.ItemData, float>>("Brewing", "Keep");
				MethodInfo queueMethod = PathOfValheiman.Method("CraftBrewer", "Queue", new Type[] { typeof(Fermenter), typeof(Humanoid), typeof(ItemDrop.ItemData) });
				PathOfValheiman.RequireLive(ProductionExecution.FermenterAdd, AccessTools.DeclaredMethod(PathOfValheiman.Type("CraftBrewer+Fermenter_AddItem"), "Prefix"));
				// QueueGuard can skip the queue method entirely, and QueuePayment swaps how it
				// takes payment.
				brewPatches.Patch(queueMethod, prefix: new HarmonyMethod(typeof(PovStations), nameof(QueueGuard)), transpiler: new HarmonyMethod(typeof(PovStations), nameof(QueuePayment)));
				// Created after patching, so calls through Queue go through the patched method.
				queue = (Func<Fermenter, Humanoid, ItemDrop.ItemData, bool>)queueMethod.CreateDelegate(typeof(Func<Fermenter, Humanoid, ItemDrop.ItemData, bool>));
				MethodInfo promote = PathOfValheiman.Method("CraftBrewer+Fermenter_Promote", "Postfix", new Type[] { typeof(Fermenter) });
				MethodInfo dropQueue = PathOfValheiman.Method("CraftBrewer+Fermenter_DropQueue", "Prefix", new Type[] { typeof(Fermenter) });
				// BeforePromotion hands the queued hash to Promoted through __state.
				brewPatches.Patch(promote, prefix: new HarmonyMethod(typeof(PovStations), nameof(BeforePromotion)), postfix: new HarmonyMethod(typeof(PovStations), nameof(Promoted)));
				// As a finalizer, EndDrop runs even when the drop throws, so cheatedDrop is always
				// put back.
				brewPatches.Patch(dropQueue, prefix: new HarmonyMethod(typeof(PovStations), nameof(BeforeDrop)), finalizer: new HarmonyMethod(typeof(PovStations), nameof(EndDrop)));
				brewPatches.Patch(AccessTools.DeclaredMethod(typeof(Fermenter), "drop"), transpiler: new HarmonyMethod(typeof(PovStations), nameof(DropProvenance)));
				PathOfValheiman.Recompose(brewPatches, AccessTools.DeclaredMethod(typeof(Fermenter), "DelayedTap"));
				PathOfValheiman.Recompose(brewPatches, AccessTools.DeclaredMethod(typeof(Fermenter), "DropAllItems"));
				brewInstalled = true;
			}
			catch (Exception ex)
			{
				brewPatches.UnpatchSelf();
				Plugin.Log.LogWarning("PoV second batch retains its native handler: " + ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// Returns the batch-cook setting only for non-fuel input on a CookingStation, and false
		/// when batch cooking is not installed.
		/// </summary>
		internal static bool BatchCook(Component station, bool fuel)
		{
			if (!fuel && station is CookingStation)
			{
				return batchCook?.Invoke() ?? false;
			}
			return false;
		}

		internal static void InstallBatchCook()
		{
			cookPatches = new Harmony("zenritor.CraftFrom.PoVBatchCook");
			try
			{
				// batchCook is assigned only as the last step, so a failure further down leaves it
				// null.
				Func<bool> node = PathOfValheiman.CookNode("BatchCook");
				MethodInfo cookPostfix = AccessTools.DeclaredMethod(PathOfValheiman.Type("CraftCook+Station_CookItem"), "Postfix");
				PathOfValheiman.RequireLive(ProductionExecution.Cook, cookPostfix);
				cookPatches.Patch(cookPostfix, prefix: new HarmonyMethod(typeof(PovStations), nameof(NativeBatch)));
				PathOfValheiman.Recompose(cookPatches, ProductionExecution.Cook);
				batchCook = node;
			}
			catch (Exception ex)
			{
				cookPatches.UnpatchSelf();
				Plugin.Log.LogWarning("PoV batch cooking retains native input: " + ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// Harmony prefix on the batch-cook postfix: returning false skips it while
		/// ProductionExecution is inserting into this station.
		/// </summary>
		private static bool NativeBatch(CookingStation __0)
		{
			return !ProductionExecution.Inserting(__0);
		}

		/// <summary>
		/// Records the queued hash (pt.q) only when this client owns the ZDO, the fermenter is
		/// empty and the queued item was cheated; in every other case it records 0.
		/// </summary>
		private static void BeforePromotion(Fermenter __0, out int __state)
		{
			ZDO zdo = ProductionFacilities.View(__0)?.GetZDO();
			__state = zdo != null && zdo.IsOwner() && zdo.GetInt(ZDOVars.s_content, 0) == 0 && zdo.GetBool(CheatedBatch, false) ? zdo.GetInt("pt.q", 0) : 0;
		}

		/// <summary>
		/// A promotion happened if pt.q has cleared and the content now equals the recorded hash;
		/// the flag then moves to the native s_cheatedQueued and the own key is cleared. For
		/// example, a recorded value of 12345, with pt.q at 0 and content at 12345, carries the
		/// flag over.
		/// </summary>
		private static void Promoted(Fermenter __0, int __state)
		{
			ZDO zdo = ProductionFacilities.View(__0)?.GetZDO();
			if (__state != 0 && zdo != null && zdo.IsOwner() && zdo.GetInt("pt.q", 0) == 0 && zdo.GetInt(ZDOVars.s_content, 0) == __state)
			{
				zdo.Set(ZDOVars.s_cheatedQueued, true);
				zdo.Set(CheatedBatch, false);
			}
		}

		/// <summary>
		/// Looks up the queued prefab only when this client owns the station and the queued item
		/// was flagged cheated.
		/// </summary>
		private static void BeforeDrop(Fermenter __0, out GameObject __state)
		{
			__state = cheatedDrop;
			ZDO zdo = ProductionFacilities.View(__0)?.GetZDO();
			cheatedDrop = zdo != null && zdo.IsOwner() && zdo.GetBool(CheatedBatch, false) ? ZNetScene.instance.GetPrefab(zdo.GetInt("pt.q", 0)) : null;
		}

		/// <summary>
		/// CheatedBatch is cleared only if the drop emptied the queue (pt.q back to 0).
		/// </summary>
		private static void EndDrop(Fermenter __0, GameObject __state)
		{
			ZDO zdo = ProductionFacilities.View(__0)?.GetZDO();
			if (cheatedDrop != null && zdo != null && zdo.IsOwner() && zdo.GetInt("pt.q", 0) == 0)
			{
				zdo.Set(CheatedBatch, false);
			}
			cheatedDrop = __state;
		}

		/// <summary>
		/// Exactly one ItemDrop.OnCreateNew call must be replaced; any other count throws, and
		/// Install's catch then unpatches the whole brew group.
		/// </summary>
		private static IEnumerable<CodeInstruction> DropProvenance(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo create = AccessTools.DeclaredMethod(typeof(ItemDrop), "OnCreateNew", new Type[] { typeof(GameObject), typeof(bool) });
			int matches = 0;
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.Calls(create))
				{
					matches++;
					instruction.operand = AccessTools.DeclaredMethod(typeof(PovStations), nameof(Dropped));
				}
				yield return instruction;
			}
			if (matches != 1)
			{
				throw new NotSupportedException("Fermenter drop changed.");
			}
		}

		/// <summary>
		/// Keeps any cheated flag from the native code and also marks an item whose prefab name
		/// matches the cheated queued prefab.
		/// </summary>
		private static void Dropped(GameObject item, bool cheated)
		{
			ItemDrop.OnCreateNew(item, cheated || cheatedDrop != null && item != null && Utils.GetPrefabName(item) == cheatedDrop.name);
		}

		/// <summary>
		/// Without the brew patches this defers to ProductionFacilities; with them it compares the
		/// native GetStatus value to Ready.
		/// </summary>
		internal static bool Ready(Fermenter f)
		{
			if (!brewInstalled)
			{
				return ProductionFacilities.FermenterReady(f);
			}
			return nativeStatus(f) == readyStatus;
		}

		internal static void TagQueue(ZDO state, ItemDrop.ItemData item)
		{
			state.Set(CheatedBatch, item.m_cheated);
		}

		/// <summary>
		/// Finds the first call to a method named Sync on the Built type and checks that the loop
		/// still calls Target and RemoveOneItem. It then inserts ldarg.0, call Feed, brfalse, ret
		/// just after that call. When Feed returns false, control jumps to the label on the
		/// original next instruction, and the native loop runs.
		/// </summary>
		private static IEnumerable<CodeInstruction> AfterFacilitySync(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
		{
			List<CodeInstruction> code = instructions.ToList();
			int sync = code.FindIndex(i => i.operand is MethodInfo method && method.DeclaringType == PathOfValheiman.Type("Built") && method.Name == "Sync");
			if (sync < 0 || sync + 1 >= code.Count
				|| !code.Any(i => i.Calls(target.Method))
				|| !code.Any(i => i.Calls(AccessTools.DeclaredMethod(typeof(Inventory), "RemoveOneItem"))))
			{
				throw new NotSupportedException("Unrecognized PoV feed loop.");
			}
			Label native = generator.DefineLabel();
			code[sync + 1].labels.Add(native);
			code.InsertRange(sync + 1, new CodeInstruction[]
			{
				new CodeInstruction(OpCodes.Ldarg_0),
				new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(PovStations), nameof(Feed))),
				new CodeInstruction(OpCodes.Brfalse, native),
				new CodeInstruction(OpCodes.Ret)
			});
			return code;
		}

		/// <summary>
		/// The chest selector must call Piece.GetCreator exactly once. That call becomes a static
		/// call to Creator, which takes the same Piece from the stack.
		/// </summary>
		private static IEnumerable<CodeInstruction> CurrentChestCreator(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> code = instructions.ToList();
			MethodInfo creator = AccessTools.DeclaredMethod(typeof(Piece), "GetCreator");
			if (code.Count(i => i.Calls(creator)) != 1)
			{
				throw new NotSupportedException("PoV feed chest selection changed.");
			}
			foreach (CodeInstruction instruction in code)
			{
				if (instruction.Calls(creator))
				{
					instruction.opcode = OpCodes.Call;
					instruction.operand = AccessTools.DeclaredMethod(typeof(PovStations), nameof(Creator));
				}
				yield return instruction;
			}
		}

		/// <summary>
		/// Reads s_creator directly from the ZDO and yields 0 when there is no view or ZDO.
		/// </summary>
		private static long Creator(Piece piece)
		{
			if (!FeedInstalled)
			{
				return piece.GetCreator();
			}
			return piece.GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator, 0L) ?? 0L;
		}

		/// <summary>
		/// Only the owner of a smelter with a creator and either feed upgrade qualifies. The chest
		/// must lie within 20 units (squared distance 400); for example, offsets of 12 and 16 give
		/// 144 + 256 = 400, which is allowed.
		/// </summary>
		internal static bool NetworkFeed(ZDO station, long owner, ZDO chest)
		{
			if (!FeedInstalled || station == null || chest == null || station.GetOwner() != owner || station.GetLong(ZDOVars.s_creator, 0L) == 0L || !ZNetScene.instance)
			{
				return false;
			}
			GameObject prefab = ZNetScene.instance.GetPrefab(station.GetPrefab());
			if (prefab && prefab.GetComponent<Smelter>())
			{
				if (station.GetFloat("pt.b.chestfeed", 0f) > 0f || station.GetFloat("pt.b.loomchain", 0f) > 0f)
				{
					return (station.GetPosition() - chest.GetPosition()).sqrMagnitude <= 400f;
				}
			}
			return false;
		}

		/// <summary>
		/// All checks must pass: the caller owns the station, the feed upgrade is built and the
		/// creator passes ward access. The station itself is then allowed. A chest must also be an
		/// allowed source, be the station's current target and lie within the smaller of the
		/// station radius and cap.
		/// </summary>
		internal static bool FeedAccess(Smelter station, Component resource, long owner, float cap)
		{
			if (!FeedInstalled || !station || !resource || cap <= 0f)
			{
				return false;
			}
			ZNetView view = station.GetComponent<ZNetView>();
			if (!view || !view.IsValid() || view.GetZDO().GetOwner() != owner || !built(view, key(station)))
			{
				return false;
			}
			long creator = view.GetZDO().GetLong(ZDOVars.s_creator, 0L);
			if (creator == 0L || !ChestCatalog.HasWardAccess(station.transform.position, creator, station, true))
			{
				return false;
			}
			if (resource == station)
			{
				return true;
			}
			return resource is Container container && MaterialPolicies.SourceAllowed(container) && target(station) == container && ChestCatalog.CanUse(container, station.transform.position, creator, Mathf.Min(radius(station), cap));
		}

		/// <summary>
		/// Returning true makes the postfix return before its native loop; false happens only when
		/// feed is not installed. A non-positive or NaN Range fails !(Range &gt; 0), which disables
		/// feeding while still skipping the native loop.
		/// </summary>
		private static bool Feed(Smelter station)
		{
			if (!FeedInstalled)
			{
				return false;
			}
			if (!(ChestCatalog.Range > 0f))
			{
				return true;
			}
			ZNetView view = station.GetComponent<ZNetView>();
			if (!view || !view.IsValid() || !view.IsOwner() || ChestAuthority.HasAttempt || !built(view, key(station)))
			{
				return true;
			}
			// The weak table gives each smelter its own next-feed time without keeping destroyed
			// smelters alive.
			StrongBox<float> time = timers.GetOrCreateValue(station);
			if (Time.time < time.Value)
			{
				return true;
			}
			// The interval never drops below 0.25 s; a feed.every of 0.1 gives 0.25.
			time.Value = Time.time + Mathf.Max(0.25f, setting("feed.every"));
			Container chest = target(station);
			// Checked before asking for chest authority, so no request is sent when nothing in the
			// chest fits.
			if (!chest || !FeedAccess(station, chest, ZNet.GetUID(), ChestCatalog.Range) || !chest.GetInventory().GetAllItems().Any(i => CanInsert(station, i, out _)))
			{
				return true;
			}
			// The callback may run later, so both objects are checked again, and a refusal backs
			// off for at least 8 s.
			ChestAuthority.AcquireFeed(station, chest, granted =>
			{
				if (!granted)
				{
					time.Value = Time.time + Mathf.Max(8f, setting("feed.every"));
					return;
				}
				if (!chest || !station)
				{
					return;
				}
				// ToArray takes a copy because Insert removes items from this inventory.
				foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToArray())
				{
					if (!ChestAuthority.Ready(station) || !ChestAuthority.Ready(chest))
					{
						return;
					}
					if (CanInsert(station, item, out bool fuel) && !Insert(station, chest, item, fuel))
					{
						return;
					}
				}
			});
			return true;
		}

		/// <summary>
		/// Ore comes first when there is capacity and the prefab is allowed; fuel stays false on
		/// that path. Fuel needs a matching name and floor(maxFuel - 1 - fuel) &gt; 0: with maxFuel
		/// 10, fuel 8 fits (1), but 8.5 does not (0).
		/// </summary>
		private static bool CanInsert(Smelter station, ItemDrop.ItemData item, out bool fuel)
		{
			fuel = false;
			if (item?.m_dropPrefab == null || item.m_stack <= 0)
			{
				return false;
			}
			if (ProductionPlanner.Capacity(station, false) > 0 && AllowedOre(station, item.m_dropPrefab.name))
			{
				return true;
			}
			fuel = station.m_fuelItem != null && item.m_shared.m_name == station.m_fuelItem.m_itemData.m_shared.m_name && Mathf.FloorToInt(station.m_maxFuel - 1 - ProductionFacilities.Fuel(station)) > 0;
			return fuel;
		}

		/// <summary>
		/// Snapshots the chest and station, removes one item and persists the chest. It then checks
		/// that the queue and fuel have not changed before calling the RPC handler directly with
		/// the local UID.
		/// </summary>
		private static bool Insert(Smelter station, Container chest, ItemDrop.ItemData item, bool fuel)
		{
			Inventory inventory = chest.GetInventory();
			ZDO zdo = station.GetComponent<ZNetView>().GetZDO();
			InventorySnapshot chestSnapshot = new InventorySnapshot(inventory);
			StationSnapshot stationSnapshot = new StationSnapshot(zdo);
			int queued = zdo.GetInt(ZDOVars.s_queued, 0);
			float fuelLevel = ProductionFacilities.Fuel(station);
			bool added = false;
			bool confirmed = false;
			try
			{
				if (!MaterialSources.Remove(inventory, item, 1))
				{
					return false;
				}
				ChestAuthority.Persist(chest);
				if (!ChestAuthority.Ready(station) || !ChestAuthority.Ready(chest))
				{
					return false;
				}
				// A change in the queue or fuel since the snapshot, or a station that is now full,
				// aborts before anything is added.
				if (zdo.GetInt(ZDOVars.s_queued, 0) != queued || ProductionFacilities.Fuel(station) != fuelLevel || (fuel ? Mathf.FloorToInt(station.m_maxFuel - 1 - fuelLevel) <= 0 : queued >= station.m_maxOre))
				{
					return false;
				}
				added = true;
				if (fuel)
				{
					AddFuel(station, ZNet.GetUID());
				}
				else
				{
					AddOre(station, ZNet.GetUID(), item.m_dropPrefab.name, item.m_cheated);
				}
			}
			finally
			{
				// Success means fuel is up by exactly 1, or the queue has grown by one and the new
				// slot holds this prefab; for example, queued 3 must become 4 with "item3" set to
				// the name. Otherwise, with authority over the chest, the chest is restored, and
				// the station too if an add was attempted, but only with authority over the
				// station as well.
				confirmed = added && (fuel ? ProductionFacilities.Fuel(station) == fuelLevel + 1f : zdo.GetInt(ZDOVars.s_queued, 0) == queued + 1 && zdo.GetString("item" + queued, "") == item.m_dropPrefab.name);
				if (!confirmed && ChestAuthority.HasTransactionAuthority(chest))
				{
					if (!added || ChestAuthority.HasTransactionAuthority(station))
					{
						if (added)
						{
							stationSnapshot.Restore();
						}
						InventorySnapshot.RestoreAll(new InventorySnapshot[] { chestSnapshot });
						ChestAuthority.Persist(chest);
					}
				}
			}
			return confirmed;
		}

		/// <summary>
		/// True only with the brew patches installed and the "double" upgrade built.
		/// </summary>
		internal static bool Double(Fermenter f)
		{
			return brewInstalled && f && built(ProductionFacilities.View(f), "double");
		}

		/// <summary>
		/// With brewing installed, a missing view or ZDO counts as pending, because a null int?
		/// compared to 0 is unequal.
		/// </summary>
		internal static bool PromotionPending(Fermenter f)
		{
			if (brewInstalled)
			{
				ZNetView view = ProductionFacilities.View(f);
				if (view == null)
				{
					return true;
				}
				return view.GetZDO()?.GetInt("pt.q", 0) != 0;
			}
			return false;
		}

		/// <summary>
		/// A second batch fits only when the double upgrade is built, the fermenter is not empty,
		/// nothing is queued yet, and the call is either for an explicit item or the fermenter is
		/// Fermenting.
		/// </summary>
		internal static bool Second(Fermenter f, bool explicitItem = false)
		{
			if (Double(f) && !ProductionFacilities.FermenterEmpty(f))
			{
				if (explicitItem || nativeStatus(f) == fermentingStatus)
				{
					return ProductionFacilities.View(f).GetZDO().GetInt("pt.q", 0) == 0;
				}
			}
			return false;
		}

		internal static bool Queue(Fermenter f, Player p, ItemDrop.ItemData item)
		{
			return queue(f, p, item);
		}

		/// <summary>
		/// The stored hash, power, keep and brewer ID must all match exactly; the floats are
		/// compared with ==.
		/// </summary>
		internal static bool Queued(ZDO state, Player p, ItemDrop.ItemData item)
		{
			return state.GetInt("pt.q", 0) == item.m_dropPrefab.name.GetStableHashCode() && state.GetFloat("pt.q.power", 0f) == power(item) && state.GetFloat("pt.q.keep", 0f) == keep(item) && state.GetLong("pt.work.queued-brewer", 0L) == p.GetPlayerID();
		}

		/// <summary>
		/// When it returns false, Harmony skips the queue method and its bool result stays false.
		/// That happens for the local player on an available fermenter that is not already queuing,
		/// when proof is required or a query is possible.
		/// </summary>
		private static bool QueueGuard(Fermenter __0, Humanoid __1)
		{
			return !brewInstalled || __1 != Player.m_localPlayer || !ProductionExecution.Available(__0, false) || ProductionExecution.Queuing(__0) || !ChestAuthority.RequiresProof(__0) && !ChestAuthority.CanQuery(__0);
		}

		/// <summary>
		/// Requires exactly one RemoveOneItem call and the "PT_FermQueue" literal, then routes that
		/// payment through ProductionExecution.PayOne.
		/// </summary>
		private static IEnumerable<CodeInstruction> QueuePayment(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> code = instructions.ToList();
			MethodInfo pay = AccessTools.DeclaredMethod(typeof(Inventory), "RemoveOneItem");
			if (code.Count(i => i.Calls(pay)) != 1 || !code.Any(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "PT_FermQueue")))
			{
				throw new NotSupportedException("PoV fermenter queue payment changed.");
			}
			foreach (CodeInstruction instruction in code)
			{
				if (instruction.Calls(pay))
				{
					instruction.opcode = OpCodes.Call;
					instruction.operand = AccessTools.DeclaredMethod(typeof(ProductionExecution), "PayOne");
				}
				yield return instruction;
			}
		}

		internal static void Uninstall()
		{
			// The flags are cleared first, so any hook still reached falls back to native
			// behaviour.
			FeedInstalled = brewInstalled = false;
			feedPatches?.UnpatchSelf();
			brewPatches?.UnpatchSelf();
			cookPatches?.UnpatchSelf();
			batchCook = null;
			timers = new ConditionalWeakTable<Smelter, StrongBox<float>>();
		}

		private static ConditionalWeakTable<Smelter, StrongBox<float>> timers = new ConditionalWeakTable<Smelter, StrongBox<float>>();
		/// <summary>
		/// Open-instance delegates to private Smelter methods, bound when the class is initialised,
		/// with the smelter passed as the first argument.
		/// </summary>
		private static readonly Func<Smelter, string, bool> AllowedOre = AccessTools.MethodDelegate<Func<Smelter, string, bool>>(AccessTools.DeclaredMethod(typeof(Smelter), "IsItemAllowed", new Type[] { typeof(string) }), null, true);
		private static readonly Action<Smelter, long, string, bool> AddOre = AccessTools.MethodDelegate<Action<Smelter, long, string, bool>>(AccessTools.DeclaredMethod(typeof(Smelter), "RPC_AddOre"), null, true);
		private static readonly Action<Smelter, long> AddFuel = AccessTools.MethodDelegate<Action<Smelter, long>>(AccessTools.DeclaredMethod(typeof(Smelter), "RPC_AddFuel"), null, true);
	}
}
