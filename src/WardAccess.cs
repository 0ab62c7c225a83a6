/*
 * Lets storage and station access follow two optional ward plug-ins, found by reflection when
 * Install runs. From the managed-ward plug-in it binds container, area and inside-ward checks plus
 * a restriction scope and drawer check; from the ward-list plug-in it binds the ward list,
 * permission and access-mode members and patches the permission method. ManagedStorage and Check
 * answer null when no ward decides, true or false when one does, and false once their binding has
 * failed. Uninstall removes the patch and clears the managed-ward delegates.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CraftFrom;

internal static class WardAccess {
    private static FieldInfo wards,permissions;
    private static MethodInfo enabled,inside,permitted,mode;
    private static readonly Dictionary<string,MethodInfo> Options=new();
    private static bool failed;
    private static Harmony patches;
    /// <summary>
    /// Returns whether the plug-in took a decision for the chest; allowed carries that decision
    /// only when it did.
    /// </summary>
    private delegate bool ContainerDecision(Container chest,long actor,out bool allowed);
    private static ContainerDecision containerDecision;
    private static Func<PrivateArea,bool> managedArea;
    private static Func<Vector3,bool> checkLocalContainer,insideManaged;
    private static Func<Vector3,long,bool> drawerAccess;
    private static bool managedFailed,managedWarning;
    /// <summary>
    /// Generic so that the plug-in's option enum and disposable scope struct, known only at run
    /// time, can be bound to a typed delegate; Install closes it with MakeGenericMethod.
    /// CheckAccess runs inside the "Containers" scope, and the using leaves the scope even if it
    /// throws.
    /// </summary>
    private static Func<Vector3, bool> ScopedCheck<TOption,TScope>(MethodInfo enter) where TScope:struct,IDisposable {
        var scope=(Func<TOption,TScope>)enter.CreateDelegate(typeof(Func<TOption,TScope>));var containers=(TOption)Enum.Parse(typeof(TOption),"Containers");
        return point=>{using var ignoredScope=scope(containers);return PrivateArea.CheckAccess(point,0,false,false);};
    }
    /// <summary>
    /// Binds the plug-in's restriction check to the "Containers" option; the returned delegate
    /// passes radius 0 and false for both trailing flags.
    /// </summary>
    private static Func<Vector3,long,bool> DrawerCheck<TOption>(MethodInfo check){
        var evaluate=(Func<TOption,Vector3,float,long,bool,bool,bool>)check.CreateDelegate(typeof(Func<TOption,Vector3,float,long,bool,bool,bool>));
        var containers=(TOption)Enum.Parse(typeof(TOption),"Containers");return(point,actor)=>evaluate(containers,point,0,actor,false,false);
    }
    /// <summary>
    /// Null for a target that is neither chest nor drawer, or when no decision delegate is bound,
    /// so other rules decide. A chest takes the plug-in's answer only when it claims a decision; a
    /// drawer is judged by the drawer check only inside an active managed ward. Any exception is
    /// logged and denies access.
    /// </summary>
    internal static bool? ManagedStorage(UnityEngine.Component target,Vector3 point,long actor) {
        var chest=target as Container;
        if(!chest&&!DrawerStorage.IsDrawer(target))return null;
        // Set when the plug-in was found but its API could not be bound, so storage gets false
        // here, not null.
        if(managedFailed)return false;
        if(containerDecision==null)return null;
        try {
            if(chest)return containerDecision(chest,actor,out var allowed)?allowed:null;
            // The drawer binding failed in Install while the container API bound, so drawers are
            // denied.
            if(drawerAccess==null)return false;
            return insideManaged(point)?drawerAccess(point,actor):null;
        } catch(Exception error) {
            FailManaged(error);
            return false;
        }
    }
    /// <summary>
    /// Both need Install to have bound the managed-ward plug-in; without it the delegates are
    /// unset.
    /// </summary>
    internal static bool ManagedArea(PrivateArea area)=>managedArea(area);
    internal static bool LocalContainer(Vector3 point)=>checkLocalContainer(point);
    /// <summary>
    /// Only logs, at most once until Uninstall; it does not set managedFailed, so later calls keep
    /// using the delegates.
    /// </summary>
    internal static void FailManaged(Exception error) {
        if(!managedWarning)Plugin.Log.LogWarning("STUWard storage policy unavailable. "+error.GetBaseException().Message);
        managedWarning=true;
    }
    internal static void Install() {
        if(Chainloader.PluginInfos.TryGetValue("zenritor.STUWard",out var managedPlugin)) {
            try {
                // The true argument makes a missing type throw, which reaches the outer catch and
                // marks storage as failed.
                var type=managedPlugin.Instance.GetType().Assembly.GetType("STUWard.WardAccessApi",true);
                containerDecision=(ContainerDecision)Delegate.CreateDelegate(typeof(ContainerDecision),type,"TryCheckContainerAccess");
                managedArea=(Func<PrivateArea,bool>)Delegate.CreateDelegate(typeof(Func<PrivateArea,bool>),type,"IsManagedWard");
                var hostType=type.Assembly.GetType("STUWard.WardAccess",true);
                try {
                    var enter=AccessTools.DeclaredMethod(hostType,"EnterRestrictionScope");
                    checkLocalContainer=(Func<Vector3,bool>)AccessTools.DeclaredMethod(typeof(WardAccess),"ScopedCheck")
                        .MakeGenericMethod(enter.GetParameters()[0].ParameterType,enter.ReturnType)
                        .Invoke(null,new object[]{enter});
                } catch(Exception error) {
                    // Without the scope, plain CheckAccess keeps LocalContainer answering.
                    checkLocalContainer=point=>PrivateArea.CheckAccess(point,0,false,false);
                    FailManaged(error);
                }
                // A failure here leaves drawerAccess unset, which ManagedStorage turns into a
                // denial for drawers.
                try {
                    insideManaged=(Func<Vector3,bool>)Delegate.CreateDelegate(typeof(Func<Vector3,bool>),type,"IsInsideActiveWard");
                    var check=AccessTools.DeclaredMethod(hostType,"CheckRestrictionAccess");
                    drawerAccess=(Func<Vector3,long,bool>)AccessTools.DeclaredMethod(typeof(WardAccess),"DrawerCheck")
                        .MakeGenericMethod(check.GetParameters()[0].ParameterType).Invoke(null,new object[]{check});
                } catch(Exception error) {
                    FailManaged(error);
                }
            } catch(Exception error) {
                managedFailed=true;
                FailManaged(error);
            }
        }
        if(!Chainloader.PluginInfos.TryGetValue("Azumatt.WardIsLove",out var plugin))return;
        try {
            var assembly=plugin.Instance.GetType().Assembly;
            var scriptType=assembly.GetType("WardIsLove.Util.WardMonoscript",true);
            wards=AccessTools.Field(scriptType,"m_wardInstances");
            permissions=AccessTools.Field(scriptType,"permissionsManager");
            enabled=CarriedContainers.Required(scriptType,"IsEnabled");inside=CarriedContainers.Required(scriptType,"IsInside",typeof(Vector3),typeof(float));
            permitted=CarriedContainers.Required(permissions.FieldType,"IsPermitted",typeof(long));
            patches=new Harmony("zenritor.CraftFrom.WardIsLove");
            // Patches the bound permission method; Uninstall removes it.
            patches.Patch(permitted,transpiler:new HarmonyMethod(typeof(ChestCatalog),nameof(ChestCatalog.ScopedCreatorCalls)));
            var extensionType=assembly.GetType("WardIsLove.Extensions.WardMonoscriptExt",true);
            mode=CarriedContainers.Required(extensionType,"GetAccessMode",scriptType);
            // These keys are the names Check picks by target type.
            foreach(var option in new[]{"Chest","CraftingStation","Smelter","Fireplace","Turret"})
                Options[option]=CarriedContainers.Required(extensionType,"Get"+option+"InteractOn",scriptType);
        } catch(Exception error) {
            // From here on every Check returns false.
            failed=true;
            Plugin.Log.LogWarning("WardIsLove access binding failed. "+error.GetBaseException().Message);
        }
    }
    /// <summary>
    /// The ward-list members and the failed flag are left as they are.
    /// </summary>
    internal static void Uninstall() {
        patches?.UnpatchSelf();containerDecision=null;managedArea=null;checkLocalContainer=insideManaged=null;drawerAccess=null;
        managedFailed=managedWarning=false;
    }
    /// <summary>
    /// The first enabled ward whose area holds the point decides: creator, then permission, then
    /// the ward's switch for the target's type. Example: for a smelter whose actor is neither
    /// creator nor permitted, the result is the ward's "Smelter" switch.
    /// </summary>
    internal static bool? Check(Vector3 point,long actor,UnityEngine.Component target) {
        if(failed)return false;
        if(wards==null)return null;
        try {
            foreach(UnityEngine.Component ward in (System.Collections.IEnumerable)wards.GetValue(null)) {
                // Radius 0 asks whether the point itself lies inside.
                if(!ward||!(bool)enabled.Invoke(ward,System.Array.Empty<object>())||!(bool)inside.Invoke(ward,new object[]{point,0f}))continue;
                var view=ward.GetComponent<ZNetView>();
                // A ward without a valid network object denies instead of being skipped.
                if(!view||!view.IsValid())return false;
                var zdo=view.GetZDO();
                if(actor==zdo.GetLong(ZDOVars.s_creator))return true;
                // The local player's permission goes through the plug-in's manager; other actors
                // are read from the ward's data below.
                if(Player.m_localPlayer&&Player.m_localPlayer.GetPlayerID()==actor) {
                    if((bool)permitted.Invoke(permissions.GetValue(ward),new object[]{actor}))return true;
                } else {
                    // WardIsLove's PermissionsManager reads numeric account fields from ZDO during a
                    // static mod-key check. Valheim 0.221.7 may destroy the cached sector before
                    // that read returns, so use its exact access data except for local permission CRUD.
                    int accessMode=Convert.ToInt32(mode.Invoke(null,new object[]{ward}));
                    // Mode 2 grants outright and mode 1 skips the list; any other mode scans
                    // entries pu_id0 up to the stored count, so a count of 3 checks pu_id0, pu_id1
                    // and pu_id2.
                    if(accessMode==2)return true;
                    if(accessMode!=1)for(int i=0;i<zdo.GetInt(ZDOVars.s_permitted);i++)if(zdo.GetLong("pu_id"+i)==actor)return true;
                }
                // Cooking stations share the crafting-station switch and drawers the chest switch;
                // any other target type is denied.
                string option=target is Container||DrawerStorage.IsDrawer(target)?"Chest":target is CookingStation||target is CraftingStation?"CraftingStation":target is Smelter?"Smelter":target is Fireplace?"Fireplace":target is Turret?"Turret":null;
                return option!=null&&(bool)Options[option].Invoke(null,new object[]{ward});
            }
            return null;
        } catch(Exception error) {
            // Sets failed, so each later call returns false without reading the ward list.
            failed=true;Plugin.Log.LogWarning("WardIsLove access check failed. "+error.GetBaseException().Message);
            return false;
        }
    }
}
