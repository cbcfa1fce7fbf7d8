/*
 * Host-side game rules are applied through Harmony hooks, and the in-game menu that edits them is
 * driven from here. The spawn, health, speed, despawn and valuable hooks read rules through R and
 * MutantOrbRule and keep per-enemy Life records and global counters. During a despawn, the static
 * fields currentOrb and mutantDeathContext pass the active orb rule to valuables created during
 * that despawn. They are restored afterwards. Unity's Update loop runs networking, economy and
 * menu upkeep. Edits are staged as drafts and then applied to the permanent, run or level
 * dictionaries chosen by scope.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
namespace Torvora.Toolkit {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Runs only when __state is true, the host is in control and the enemy is active. The Life
        /// record is reset for a fresh life: DeathHandled is cleared so the next death can count a
        /// drop, and RandomDelay is set to -1 so a new respawn delay is rolled.
        /// </summary>
        static void AfterSpawnRpc(object __instance,bool __state){ if(!__state||!Host()||!Active(__instance)) return; try{P.capParentsFrame=-1;Life l=P.State(__instance);l.Spawns++;l.DeathHandled=false;l.RandomDelay=-1;Inc(P.spawnCounts,l.Name);P.totalSpawns++;P.Log(l.Name+" spawn #"+ReadCount(P.spawnCounts,l.Name));P.TrackMutantLife(__instance,l);}catch(Exception e){P.Error("Spawn accounting",e);} }
        /// <summary>
        /// The first health seen for each instance id is kept in originalHealth, so later spawns
        /// can fall back to it. For example, with a base of 100 and a rule of 250, the enemy gets
        /// 250; if the rule later reads 0 or less, it returns to 100 even though current health is
        /// 250.
        /// </summary>
        static void HealthBeforeSpawn(object __instance){ if(!On()||!P.HasCategory("enemy"))return; try{object parent=Get(Get(__instance,"enemy"),"EnemyParent"); if(P.MutantOwnsHealth(parent))return; int id=ID(__instance),cur=I(__instance,"health"); int baseHealth; if(!P.originalHealth.TryGetValue(id,out baseHealth))P.originalHealth[id]=baseHealth=cur; int v=P.R("enemy",EnemyName(parent),"health"); Set(__instance,"health",v>0?v:baseHealth);}catch(Exception e){P.Error("Health",e);} }
        /// <summary>
        /// Scales both speed arguments by the rule percent. A value of 50 halves both, 100 leaves
        /// them unchanged, and a negative value skips scaling. Mutant-keyed enemies are left alone.
        /// </summary>
        static void SpeedPrefix(object __instance,ref float __0,ref float __1){ if(P==null||!P.HasSpeedRule()||!Rules())return; try{var parent=(__instance as Component)?.GetComponentInParent(T("EnemyParent")); if(P.MutantKey(parent) != "") return; int v=P.R("enemy",EnemyName(parent),"speed percent"); if(v>=0){__0*=v/100f;__1*=v/100f;}}catch(Exception e){P.Error("Speed",e);} }
        /// <summary>
        /// Counts only EnemyValuable objects whose GameObject is active in the hierarchy.
        /// </summary>
        static int PresentOrbs(){return Find("EnemyValuable").Count(x=>(x as Component)?.gameObject.activeInHierarchy==true);}
        /// <summary>
        /// Counts as an orb if EnemyValuable is on the object or a parent, or on any child,
        /// including inactive children.
        /// </summary>
        static bool IsOrb(object x){return ((x as Component)?.GetComponentInParent(T("EnemyValuable")))!=null || ((x as Component)?.GetComponentInChildren(T("EnemyValuable"),true))!=null;}
        /// <summary>
        /// Captures the enemy's name and its current drop count as the orb index; every numeric
        /// field comes from the mutant-aware rule lookup.
        /// </summary>
        OrbRule MakeOrb(Life l){return new OrbRule{Name=l.Name,Index=l.Drops,Value=MutantOrbRule(l,"base value"),Multiplier=MutantOrbRule(l,"value percent"),Reduction=MutantOrbRule(l,"reduction percent"),Scale=MutantOrbRule(l,"scale percent per level"),Mode=MutantOrbRule(l,"scale mode"),Cap=MutantOrbRule(l,"max value")};}
        /// <summary>
        /// A prefix that records the pre-despawn state for AfterDespawn and FinalDespawn, including
        /// the previous currentOrb and mutant context so nesting unwinds correctly. Nothing is
        /// decided while health is above 0. A death is denied by forced suppression, allow 0, the
        /// per-enemy, total or present caps, an already handled death, or the chance roll.
        /// Range(0,100) yields 0–99, so chance 30 denies rolls 30–99. An explicit rule forces
        /// spawnValuable on and raises the max to int.MaxValue. currentOrb then lets the created
        /// orb pick up this rule.
        /// </summary>
        static void BeforeDespawn(object __instance,out DropContext __state){__state=null;if(P==null||!InLevel()||!Host())return;try{Life l=P.State(__instance);object h=Health(__instance);__state=new DropContext{Health=h,Active=Active(__instance),Id=ID(__instance),Previous=currentOrb,PriorMutantContext=mutantDeathContext}; if(!Exists(h))return;__state.Before=I(h,"spawnValuableCurrent");if(I(h,"healthCurrent")>0)return;__state.WasDead=true;l.Variant=P.MutantKey(__instance);if(l.Variant!="")mutantDeathContext=__state;__state.Max=I(h,"spawnValuableMax");__state.Flag=B(h,"spawnValuable");if(!Rules()||!P.HasCategory("orb")){if(P.forcedDropSuppression==0)return;}string name=l.Name;int limit=P.MutantOrbRule(l,"max drops"),chance=P.MutantOrbRule(l,"chance percent"); bool deny=P.forcedDropSuppression>0 || P.MutantOrbRule(l,"allow")==0||Limit(l.Drops,limit)||Limit(P.totalDrops,P.R("orb","*","max total"))||(P.R("orb","*","max present")>=0&&Limit(PresentOrbs(),P.R("orb","*","max present")))||l.DeathHandled||(chance>=0&&UnityEngine.Random.Range(0,100)>=chance); bool explicitRule=limit>=0||chance>=0||P.MutantOrbRule(l,"allow")==1; if(deny){__state.MutantOrbDenied=true;Set(h,"spawnValuable",false);__state.Changed=true;P.Block(name+" orb suppressed by rule");}else{if(explicitRule){Set(h,"spawnValuable",true);Set(h,"spawnValuableMax",int.MaxValue);__state.Changed=true;}__state.Rule=P.MakeOrb(l);__state.Rule.SourceId=ID(__instance);currentOrb=__state.Rule;}}catch(Exception e){P.Error("Orb drop",e);}}
        /// <summary>
        /// Restarts the respawn timer from Delay when rules are on and the delay is not negative. A
        /// drop is counted as the rise in spawnValuableCurrent: 2 before and 3 after counts 1.
        /// DeathHandled then blocks a second count until the next spawn resets it.
        /// </summary>
        static void AfterDespawn(object __instance,DropContext __state){if(__state==null||!Host())return;try{Life l=P.State(__instance);if(__state.Active){P.capParentsFrame=-1;l.DespawnedAt=Time.time;l.RandomDelay=-1;if(Rules()){float d=P.Delay(l);if(d>=0)Set(__instance,"DespawnedTimer",d);}} if(__state.Active&&__state.WasDead&&Exists(__state.Health)&&I(__state.Health,"healthCurrent")<=0){int dropped=Math.Max(0,I(__state.Health,"spawnValuableCurrent")-__state.Before);if(dropped>0&&!l.DeathHandled&&!__state.ManagedMutantDrop){l.Drops+=dropped;P.totalDrops+=dropped;P.Log(l.Name+" successful orb drop #"+l.Drops);}l.DeathHandled=true;}}catch(Exception e){P.Error("Despawn accounting",e);}}
        /// <summary>
        /// As a Harmony finalizer this runs even when the despawn throws. The static orb context
        /// and any changed health flags are restored, and the exception is returned unchanged so it
        /// still propagates.
        /// </summary>
        static Exception FinalDespawn(Exception __exception,DropContext __state){if(__state!=null){currentOrb=__state.Previous;mutantDeathContext=__state.PriorMutantContext;if(__state.Changed&&Exists(__state.Health)){Set(__state.Health,"spawnValuable",__state.Flag);Set(__state.Health,"spawnValuableMax",__state.Max);}}return __exception;}
        /// <summary>
        /// Links a new orb's instance id to the rule of the enemy currently despawning.
        /// </summary>
        static void ValuableAwake(object __instance){if(currentOrb!=null&&Host()&&IsOrb(__instance))P.orbRules[ID(__instance)]=currentOrb;}
        /// <summary>
        /// __state is true only when the dollar value has not been set yet, so ValuePostfix adjusts
        /// each valuable's first value assignment only.
        /// </summary>
        static void ValuePrefix(object __instance,out bool __state){__state=false;if(P==null||!Host()||!InLevel())return;try{if(B(__instance,"dollarValueSet"))return;__state=true;if(IsOrb(__instance)&&currentOrb!=null)P.orbRules[ID(__instance)]=currentOrb;}catch(Exception e){P.Error("Valuable init",e);}}
        /// <summary>
        /// If pct is negative or mode is 0, v is returned unchanged. Mode 2 compounds and any other
        /// mode grows linearly, both counted from level 1. For v=100, pct=10 and level 3, mode 2
        /// gives 100·1.1² = 121 and linear gives 100·1.2 = 120.
        /// </summary>
        static double Scale(double v,int pct,int mode,int level){if(pct<0||mode==0)return v;if(mode==2)return v*Math.Pow(1+pct/100.0,Math.Max(0,level-1));return v*(1+pct/100.0*Math.Max(0,level-1));}
        /// <summary>
        /// Orbs use the rule stored for their id, or a default built from the "*" name. For loot, a
        /// fixed value wins. Otherwise a valid min/max pair rolls a random value in range; failing
        /// that, each bound that is set clamps the value. Percent, level scaling and the loot
        /// budget then apply in that order. The value is written only when the clamped result moves
        /// by at least 0.01.
        /// </summary>
        static void ValuePostfix(object __instance,bool __state){if(!__state||!Host()||!InLevel()||!B(__instance,"dollarValueSet"))return;try{double v=F(__instance,"dollarValueCurrent");bool orb=IsOrb(__instance);if(Rules()&&(orb?P.HasCategory("orb"):P.HasCategory("loot"))){if(orb){OrbRule r;if(!P.orbRules.TryGetValue(ID(__instance),out r))r=P.MakeOrb(new Life{Name="*"});v=CalculateOrb(v,r,P.levelNumber);}else{string n=LootName(__instance);int fixedValue=P.R("loot",n,"fixed value"),min=P.R("loot",n,"min value"),max=P.R("loot",n,"max value"),pct=P.R("loot",n,"value percent");if(fixedValue>=0)v=fixedValue;else if(min>=0&&max>=min)v=UnityEngine.Random.Range((float)min,(float)max);else{if(min>=0)v=Math.Max(min,v);if(max>=0)v=Math.Min(max,v);}if(pct>=0)v*=pct/100.0;v=Scale(v,P.R("loot",n,"scale percent per level"),P.R("loot",n,"scale mode"),P.levelNumber);v=P.ApplyLootBudget(n,v,fixedValue,max);}float clamped=ClampMoney(v);if(Math.Abs(clamped-F(__instance,"dollarValueCurrent"))>=.01f){Set(__instance,"dollarValueOriginal",clamped);Set(__instance,"dollarValueCurrent",clamped);}}
            // Non-orb initial values are recorded even when no loot rule changed them.
            if(!orb)P.RecordInitialLootValue(__instance);}catch(Exception e){P.Error("Value",e);}}
        /// <summary>
        /// Negative level bounds mean unbounded; the allow value blocks only when it is exactly 0.
        /// </summary>
        bool LootAllowed(string n){int min=R("loot",n,"min level"),max=R("loot",n,"max level");return R("loot",n,"allow")!=0&&!Limit(ReadCount(lootCounts,n),R("loot",n,"max count"))&&(min<0||levelNumber>=min)&&(max<0||levelNumber<=max);}
        /// <summary>
        /// Returning false makes Harmony skip the native spawn. AdjustLootSlot may swap __args[0],
        /// so the name is read again afterwards. When replace excluded is 1, each slot list
        /// containing the denied item is searched, and a random allowed item with a non-zero chance
        /// from that same list is used instead. Errors let the native spawn go ahead.
        /// </summary>
        static bool BeforeLoot(object __instance,object[] __args){nativeLootDepth++;if(!Rules()||!P.HasCategory("loot"))return true;try{if(__args.Length!=2||__args[0]==null)return true;string n=LootName(__args[0]);P.AddLoot(__args[0]);if(P.LootBudgetReached()||Limit(P.totalLoot,P.R("loot","*","max count"))){P.Block("Global valuable cap reached");return false;}P.AdjustLootSlot(__instance,__args,n);n=LootName(__args[0]);int chance=P.R("loot",n,"spawn chance percent");if(P.LootAllowed(n)&&(chance<0||UnityEngine.Random.Range(0,100)<chance))return true;if(P.R("loot","*","replace excluded")==1){foreach(var list in lootLists){var items=Items(Get(__instance,list)).ToArray();if(items.Any(x=>LootName(x)==n)){var allowed=items.Where(x=>P.LootAllowed(LootName(x))&&P.R("loot",LootName(x),"spawn chance percent")!=0).ToArray();if(allowed.Length>0){__args[0]=allowed[UnityEngine.Random.Range(0,allowed.Length)];return true;}}}}P.Block(n+" valuable spawn denied");return false;}catch(Exception e){P.Error("Loot gate",e);return true;}}
        /// <summary>
        /// Counts only spawns that produced an object, so denied spawns never use up caps.
        /// </summary>
        static void AfterLoot(object[] __args,ValuableObject __result){if(P==null||__result==null||!InLevel()||!Host())return;string n=LootName(__args[0]);Inc(P.lootCounts,n);P.totalLoot++;P.Log(n+" valuable spawn #"+ReadCount(P.lootCounts,n));}
        /// <summary>
        /// Field names read from the loot spawner instance when looking for a replacement
        /// candidate.
        /// </summary>
        static readonly string[] lootLists={"tinyValuables","smallValuables","mediumValuables","bigValuables","wideValuables","tallValuables","veryTallValuables"};
        static int Currency(){return Convert.ToInt32(Call(T("SemiFunc"),"StatGetRunCurrency"));}
        static int Haul(){return Convert.ToInt32(Call(T("SemiFunc"),"StatGetRunTotalHaul"));}

        /// <summary>
        /// Guards and compatibility hooks are installed before networking starts.
        /// </summary>
        void Start(){InstallExternalGuards();InstallMutantCompatibility();StartNetwork();}
        /// <summary>
        /// On non-host clients the menu is closed and the economy, generation and hotkey work is
        /// skipped. Opening the menu saves the cursor state so Close can restore it.
        /// </summary>
        private void Update(){UpdateInputRelease();NetworkTick();if(!Host()){Close();return;}EconomyTick();AuditGeneration();
            if(Input.GetKeyDown(hotkey.Value)){if(open)Close();else{open=true;inputReleasePending=false;oldLock=Cursor.lockState;oldVisible=Cursor.visible;uiSnapshotAt=0;}}
            // wasRun makes the run, level, economy and counter reset happen once when a level
            // gives way to the lobby. While the menu is open, content discovery runs again at most
            // every 30 seconds of unscaled time.
            try{if(wasRun&&(Check(ref lobbyCheck,"RunIsLobby")||Check(ref lobbyMenuCheck,"RunIsLobbyMenu"))){run.Clear();pending.Clear();level.Clear();wasRun=false;ResetEconomy();ClearCounters();liveEconomy=lastEconomy=null;}if(InLevel())wasRun=true;}catch{}if(open){MaintainMenuCursor();if(Time.unscaledTime>=scanAt){scanAt=Time.unscaledTime+30;try{Discover();}catch(Exception e){Error("Discovery",e);}}RefreshMenuSnapshot();} }
        /// <summary>
        /// Keeps the cursor free while the menu is open. It is also called from LateUpdate, which
        /// runs after all Update calls, so the menu's setting wins if other scripts change the
        /// cursor in the same frame.
        /// </summary>
        private void MaintainMenuCursor()
        {
            if(Cursor.lockState!=CursorLockMode.None)Cursor.lockState=CursorLockMode.None;
            if(!Cursor.visible)Cursor.visible=true;
        }
        private void LateUpdate(){if(open)MaintainMenuCursor();}
        void Close(){if(!open)return;open=false;BeginInputRelease();Cursor.lockState=oldLock;Cursor.visible=oldVisible;} void OnDisable(){qaCancel=true;qaOverrides=null;Close();inputReleasePending=false;}
        /// <summary>
        /// Only the instance held in P tears down networking, patches and the menu skin, so a
        /// duplicate plugin instance cannot unpatch the live one.
        /// </summary>
        private void OnDestroy(){if(P!=this)return;StopNetwork();qaOverrides=null;Close();harmony?.UnpatchAll(Guid);ReleaseMenuSkin();if(P==this)P=null;}
        /// <summary>
        /// Scope 0 (global) and scope 3 (per-level) both use the permanent dictionary, scope 1 uses
        /// run, and any other scope uses level.
        /// </summary>
        Dictionary<string,int> Target(){return scope==0||scope==3?permanent:scope==1?run:level;}
        /// <summary>
        /// Per-level keys are stored under a prefix: with selectedLevel 4, "speed" becomes
        /// "L4/speed".
        /// </summary>
        string Scoped(string key){return scope==3?"L"+selectedLevel + "/" + key:key;}
        string DraftKey(string key){return scope + ":" + Scoped(key);}
        /// <summary>
        /// Returns the staged draft first, then the stored value, and -1 when neither exists.
        /// </summary>
        int EditValue(string key){int v;return drafts.TryGetValue(DraftKey(key),out v)?v:Target().TryGetValue(Scoped(key),out v)?v:-1;}
        void Stage(string key,int value){if(!Host())return;drafts[DraftKey(key)]=value;inputText.Remove(DraftKey(key));}
        /// <summary>
        /// Only drafts tagged with the current scope are applied. Queuing for the next level is
        /// refused in scope 3 before any draft is moved. Applying now saves only for scopes backed
        /// by permanent, and then re-times dormant enemies.
        /// </summary>
        void Apply(bool next){if(!Host())return;if(qaBusy){message="Wait for or cancel the live test before applying rules.";return;}try{string prefix=scope+ ":";var entries=drafts.Where(x=>x.Key.StartsWith(prefix,StringComparison.Ordinal)).ToArray();foreach(var item in entries){string k=item.Key.Substring(prefix.Length);if(next){if(scope==3){message="Select Global, Run or Current Level for next-level changes.";return;}pending[scope+ ":"+k]=item.Value;}else Target()[k]=item.Value;drafts.Remove(item.Key);inputText.Remove(item.Key);}if(!next&&(scope==0||scope==3))Save();if(!next&&Rules())RecalculateTimers();message=( next ? "Queued for next level: " : "Applied: " )+entries.Length+" changes.";Log(message);}catch(Exception e){Error("Apply",e);}}
        /// <summary>
        /// Subtracts the time already spent despawned. A new delay of 60 with 20 seconds elapsed
        /// leaves 40; the timer never goes below 0.
        /// </summary>
        void RecalculateTimers(){foreach(var p in Parents().Where(x=>!Active(x))){Life l=State(p);if(l.DespawnedAt<0)continue;l.RandomDelay=-1;float d=Delay(l);if(d>=0)Set(p,"DespawnedTimer",Mathf.Max(0f,d-(Time.time-l.DespawnedAt)));}}
        /// <summary>
        /// Keeps at most 60 letters, digits, underscores and hyphens, and throws when nothing is
        /// left.
        /// </summary>
        string ProfilePath(){string n=new string(profile.Where(c=>char.IsLetterOrDigit(c)||c=='_'||c=='-').Take(60).ToArray());if(n.Length==0)throw new InvalidOperationException("Enter profile name");return Path.Combine(root,"profile_"+n+".json");}
        void Profiles(){GUILayout.Label("Save your permanent settings as a named preset. Loading a preset replaces permanent rules.");profile=GUILayout.TextField(profile);
            if(GUILayout.Button("Save profile"))TryAction("Save profile",()=>{File.WriteAllText(ProfilePath(),JsonConvert.SerializeObject(permanent,Formatting.Indented));uiSnapshotAt=0;});
            // Entries below -2 are dropped on load. Drafts are cleared so stale edits cannot
            // overwrite the loaded preset.
            if(GUILayout.Button("Load profile"))TryAction("Load profile",()=>{var data=JsonConvert.DeserializeObject<Dictionary<string,int>>(File.ReadAllText(ProfilePath()));if(data==null)throw new Exception("Invalid profile");permanent.Clear();foreach(var item in data)if(item.Value>=-2)permanent[item.Key]=item.Value;Save();drafts.Clear();inputText.Clear();});
            // Substring(8) removes the "profile_" prefix that ProfilePath adds.
            foreach(string f in profileFiles)if(GUILayout.Button(Path.GetFileNameWithoutExtension(f))){profile=Path.GetFileNameWithoutExtension(f).Substring(8);}
            if(GUILayout.Button("Clear current run overrides"))run.Clear();
            if(GUILayout.Button("Clear current level overrides"))level.Clear();
            if(GUILayout.Button("Restore ALL rules to vanilla (confirm)"))confirmReset=true;
            // The reset needs a second button press, and it saves the now-empty permanent set.
            if(confirmReset&&GUILayout.Button("CONFIRM reset all settings")){permanent.Clear();run.Clear();level.Clear();pending.Clear();drafts.Clear();inputText.Clear();Save();confirmReset=false;}}
        void Diagnostics(){MultiplayerAuditMenu();if(GUILayout.Button("Run automatic diagnostics"))TryAction("Automatic diagnostics",RunQuickDiagnostics);DrawQaSummary();Section("Harmony hooks");foreach(string p in patches)GUILayout.Label(p);Section("Detected content");GUILayout.Label(enemyNames.Count+" enemy types / "+lootNames.Count+" valuable types");if(GUILayout.Button("Rescan registry"))TryAction("Rescan",Discover);if(GUILayout.Button("Export diagnostic report"))TryAction("Export",()=>File.WriteAllLines(Path.Combine(root,"diagnostics.txt"),patches.Concat(new[]{"Enemies: "+string.Join(", ",enemyNames),"Valuables: "+string.Join(", ",lootNames)}).Concat(logs)));Section("Recent events");foreach(string l in logs.AsEnumerable().Reverse().Take(80))GUILayout.Label(l);}
        /// <summary>
        /// Shows the inner exception's message when there is one, which is the useful part for
        /// failures from reflected calls.
        /// </summary>
        void TryAction(string name,Action a){try{if(!Host())throw new Exception("Host only");a();message=name+" completed.";Log(message);}catch(Exception e){message=name+" failed: "+(e.InnerException??e).Message;Error(name,e);}}
        Vector3 TestPosition(){var avatar=Find("PlayerAvatar").FirstOrDefault(x=>B(x,"isLocal")||B(x,"isLocalPlayer")) as Component;if(avatar==null)avatar=Find("PlayerAvatar").OfType<Component>().FirstOrDefault();if(avatar==null)throw new Exception("No player found");return avatar.transform.position+avatar.transform.forward*3+Vector3.up*.5f;}
        /// <summary>
        /// Dormant matching enemies are woken first, up to debugAmount. Any shortfall is spawned
        /// through REPOLib three units in front of the player. Each spawn is still gated by the
        /// external group rules when rules are on.
        /// </summary>
        void DevSpawnEnemy(){if(!InLevel())throw new Exception("Enter a gameplay level first");if(string.IsNullOrEmpty(selectedEnemy)||selectedEnemy=="*")throw new Exception("Select an enemy first");int spawned=0;foreach(object p in Parents().Where(x=>EnemyName(x)==selectedEnemy&&!Active(x)).Take(debugAmount).ToArray()){if(Rules()&&!CanSpawn(p))continue;Set(p,"DespawnedTimer",0f);Call(p,"Spawn");spawned++;}if(spawned>=debugAmount)return;Type t=T("REPOLib.Modules.Enemies");if(t==null||!enemySetups.TryGetValue(selectedEnemy,out object setup))throw new Exception("No eligible dormant instance or REPOLib setup");for(int i=spawned;i<debugAmount;i++){if(Rules()){var names=Members(setup).ToArray();if(!AllowExternalGroup(names,out var why)){Log("Developer spawn blocked: "+why);return;}}Call(t,"SpawnEnemy",setup,TestPosition(),Quaternion.identity,true);}}
        /// <summary>
        /// Each valuable is offset one unit further to the right. It is counted here only if
        /// AfterLoot did not already raise totalLoot.
        /// </summary>
        void DevSpawnLoot(){if(!InLevel())throw new Exception("Enter a gameplay level first");if(!lootRefs.TryGetValue(selectedLoot,out object reference))throw new Exception("Select a registered valuable prefab first");Type t=T("REPOLib.Modules.Valuables");if(t==null)throw new Exception("REPOLib required for this developer action");for(int i=0;i<debugAmount;i++){if(Rules()&&(!LootAllowed(selectedLoot)||LootBudgetReached()||Limit(totalLoot,R("loot","*","max count")))){Log("Developer valuable spawn blocked by limits");return;}int before=totalLoot;var spawned=Call(t,"SpawnValuable",reference,TestPosition()+Vector3.right*i,Quaternion.identity);if(Exists(spawned)&&totalLoot==before){Inc(lootCounts,selectedLoot);totalLoot++;}}}
        /// <summary>
        /// While the counter is above 0, BeforeDespawn denies the orb drop; the finally block keeps
        /// the counter balanced even if Despawn throws.
        /// </summary>
        void Despawn(object p){forcedDropSuppression++;try{Call(p,"Despawn");}finally{forcedDropSuppression--;}}
        /// <summary>
        /// Deals current health plus 1000 damage, and never less than 1 + 1000, to make sure the
        /// enemy dies.
        /// </summary>
        void Kill(object p){object h=Health(p);if(!Exists(h)||!Active(p))return;Call(h,"Hurt",Math.Max(1,I(h,"healthCurrent"))+1000,Vector3.zero);}
        /// <summary>
        /// The developer bypass is on only while the action runs, and never in multiplayer QA.
        /// </summary>
        void ActionButton(string name,Action a){if(GUILayout.Button(name)){if(qaBusy){message="A live test is running.";return;}bypass=developerBypass&&!QaMultiplayer();try{TryAction(name,a);}finally{bypass=false;}}}
    }
}
