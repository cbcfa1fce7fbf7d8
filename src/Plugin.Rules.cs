/*
 * Reads and writes game objects through cached reflection, so game types are looked up by name at
 * runtime rather than referenced directly. Numeric rules live in string-keyed stores that are
 * merged in a fixed order. Awake loads the permanent settings and then installs Harmony hooks. At
 * each level start, counters are reset and queued rule changes are applied. The hooks rewrite the
 * director's enemy plan and gate each enemy spawn and respawn against those rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Torvora.Toolkit;
public sealed partial class Plugin:BaseUnityPlugin {
 /// <summary>
 /// Walks from the type up through its base types and takes the first non-indexed property with a
 /// getter, which may be non-public. A null result is cached too, so a name that is missing is
 /// searched for only once per type.
 /// </summary>
 private static System.Reflection.PropertyInfo CachedProperty(Type type,string name){(Type,string) key=(type,name); if(propertyCache.TryGetValue(key,out System.Reflection.PropertyInfo found))return found; for(Type current=type;current!=null&&found==null;current=current.BaseType)found=current.GetProperties(MemberFlags).FirstOrDefault(x=>x.Name==name&&x.GetIndexParameters().Length==0&&x.GetGetMethod(true)!=null); propertyCache[key]=found; return found;}
 /// <summary>
 /// Passing a Type reads a static member and passing an instance reads either kind. Fields are
 /// tried before properties. Null comes back when the member is missing or is an instance member
 /// asked for on a Type.
 /// </summary>
 private static object Get(object o,string n){ if(!Exists(o))return null; Type t=o as Type??o.GetType(); object target=o is Type?null:o; var f=CachedField(t,n); if(f!=null&&(f.IsStatic||target!=null))return f.GetValue(target); var p=CachedProperty(t,n); return p!=null&&(p.GetGetMethod(true).IsStatic||target!=null)?p.GetValue(target,null):null;}
 /// <summary>
 /// Only fields are written. A value that is not already of the field's type goes through
 /// Convert.ChangeType, which throws for types it cannot convert.
 /// </summary>
 private static bool Set(object o,string n,object v){if(!Exists(o))return false;var f=CachedField(o.GetType(),n);if(f==null)return false;f.SetValue(o,f.FieldType.IsInstanceOfType(v)?v:Convert.ChangeType(v,f.FieldType));return true;}
 /// <summary>
 /// Searches only methods declared on the type itself and matches them by name, argument count and
 /// argument types, with a null argument matching any parameter. Zero matches or two or more
 /// matches throw, so a null argument against two overloads of equal arity fails.
 /// </summary>
 private static object Call(object o,string name,params object[] args){if(!Exists(o))throw new InvalidOperationException(name+": target unavailable"); Type t=o as Type??o.GetType(); var candidates=HarmonyLib.AccessTools.GetDeclaredMethods(t).Where(m=>m.Name==name&&m.GetParameters().Length==args.Length).Where(m=>m.GetParameters().Zip(args,(p,x)=>x==null||p.ParameterType.IsInstanceOfType(x)).All(x=>x)).ToArray(); if(candidates.Length!=1)throw new MissingMethodException(t.Name,name); return candidates[0].Invoke(o is Type?null:o,args);}
 /// <summary>
 /// Returns the singleton from a static instance member, trying lowercase first and then the
 /// capitalised name.
 /// </summary>
 private static object S(string n){Type t=T(n);return t==null?null:Get(t,"instance")??Get(t,"Instance");}
 /// <summary>
 /// Falls back to def when the member is missing or is not IConvertible. A non-numeric string still
 /// reaches Convert and throws.
 /// </summary>
 private static int I(object o,string n,int def=0)=>Get(o,n) is IConvertible v?Convert.ToInt32(v):def;
 private static float F(object o,string n,float def=0)=>Get(o,n) is IConvertible v?Convert.ToSingle(v):def;
 private static bool B(object o,string n)=>Get(o,n) is bool b&&b;
 /// <summary>
 /// Destroyed Unity objects and non-Unity objects all map to 0, because the test uses Unity's
 /// overloaded null comparison.
 /// </summary>
 private static int ID(object o)=>o is UnityEngine.Object u&&u!=null?u.GetInstanceID():0;
 /// <summary>
 /// Null becomes an empty string, and "(Clone)" is removed wherever it appears in the name.
 /// </summary>
 private static string Clean(string n)=>(n??"").Replace("(Clone)","").Trim();
 /// <summary>
 /// The enemyName member is preferred over the object's own name, and the result always passes
 /// through StableEnemyName.
 /// </summary>
 private static string EnemyName(object o){string n=Get(o,"enemyName") as string; if(n==null)n=(o as UnityEngine.Object)?.name; return StableEnemyName(o,Clean(n));}
 /// <summary>
 /// For setup entries the name comes from the Prefab object, then a PrefabName or prefabName
 /// string, then the entry's own name. When all of these are absent the result is "".
 /// </summary>
 private static string LootName(object o){if(o is Component c)return Clean(c.gameObject.name);if(o is GameObject g)return Clean(g.name);var prefab=Get(o,"Prefab") as UnityEngine.Object; string n=prefab?.name??Get(o,"PrefabName") as string??Get(o,"prefabName") as string??(o as UnityEngine.Object)?.name;return Clean(n);}
 /// <summary>
 /// A value that is not enumerable yields nothing instead of throwing.
 /// </summary>
 private static IEnumerable<object> Items(object o){return o is IEnumerable e?e.Cast<object>().Where(Exists):Enumerable.Empty<object>();}
 private static object[] Find(string n){Type t=T(n);return t==null?new object[0]:FindObjectsOfType(t).Cast<object>().Where(Exists).ToArray();}
 /// <summary>
 /// Joins the director's spawned list with the EnemyParent objects found in the scene, then keeps
 /// the first object for each instance ID so an enemy present in both is counted once.
 /// </summary>
 private static IEnumerable<object> Parents(){return Items(Get(S("EnemyDirector"),"enemiesSpawned")).Concat(Find("EnemyParent")).Where(Exists).GroupBy(ID).Select(g=>g.First());}
 private static bool Active(object p)=>B(p,"Spawned"); private static object Health(object p)=>Get(Get(p,"Enemy"),"Health"); private static bool Host()=>P!=null&&P.HasHostAuthority();
 /// <summary>
 /// Rules requires everything that On requires and also that bypass is off.
 /// </summary>
 private static bool InLevel()=>Check(ref levelCheck,"RunIsLevel"); private static bool On()=>P!=null&&P.modEnabled.Value&&InLevel()&&Host(); private static bool Rules()=>On()&&!P.bypass;
 private static int ReadCount(Dictionary<string,int> d,string n)=>d.TryGetValue(n,out int v)?v:0; private static void Inc(Dictionary<string,int> d,string n)=>d[n]=ReadCount(d,n)+1; private static string Key(string category,string name,string field)=>category+"/"+name+"/"+field;
 private int Rule(string category,string name,string field){string key=Key(category,name,field),any=Key(category,"*",field);if(qaOverrides!=null){if(qaOverrides.TryGetValue(key,out int q)&&q!=-1)return q==-2?-1:q;if(key!=any&&qaOverrides.TryGetValue(any,out q)&&q!=-1)return q==-2?-1:q;}foreach(var store in new[]{level,run,permanent}){foreach(string prefix in store==permanent?new[]{"L"+levelNumber+"/",""}:new[]{""}){if(store.TryGetValue(prefix+key,out int v)&&v!=-1)return v==-2?-1:v;if(key!=any&&store.TryGetValue(prefix+any,out v)&&v!=-1)return v==-2?-1:v;}}return -1;}
 /// <summary>
 /// A negative cap means no limit. A cap of 0 blocks from the first use, because 0&gt;=0 is true.
 /// </summary>
 private int R(string c,string n,string f,int def=-1){int v=Rule(c,n,f);return v<0?def:v;} private static bool Limit(int v,int cap)=>cap>=0&&v>=cap;
 /// <summary>
 /// Math.Round rounds halves to even by default, so 2.5 becomes 2.
 /// </summary>
 private static int ClampMoney(double v)=>double.IsNaN(v)?0:(int)Math.Min(int.MaxValue,Math.Max(0,Math.Round(v))); // reject non-finite and overflow instead of integer overflow
 /// <summary>
 /// Only the newest 250 lines are kept in memory, and every line is also sent to the BepInEx
 /// logger.
 /// </summary>
 private void Log(string s){string line=DateTime.Now.ToString("HH:mm:ss")+" "+s;logs.Add(line);if(logs.Count>250)logs.RemoveAt(0);Logger.LogInfo(s);}
 /// <summary>
 /// Identical message text is logged at most once per 5 seconds of unscaled time. Error unwraps one
 /// level of inner exception so that reflection wrappers show the real cause.
 /// </summary>
 private void Block(string s){if(!logTimes.TryGetValue(s,out float last)||Time.unscaledTime-last>5f){logTimes[s]=Time.unscaledTime;Log(s);}} private void Error(string s,Exception e)=>Block(s+": "+(e.InnerException??e).Message);
 /// <summary>
 /// One Life record is kept per instance ID and created on first sight. Its Name is captured at
 /// that moment and is not refreshed later.
 /// </summary>
 private Life State(object p){int id=ID(p);if(!lives.TryGetValue(id,out Life l))lives[id]=l=new Life{Name=EnemyName(p)};return l;}
 private void Awake(){
  // When configuration preparation fails, P is never assigned, so every static hook sees P as null
  // and does nothing.
  if(!PrepareConfiguration()){enabled=false;return;}
  // The permanent settings are loaded before any hook is installed, so rules are ready when the
  // first patched method runs.
  P=this;hotkey=Config.Bind("General","Hotkey",KeyCode.F7);modEnabled=Config.Bind("General","Enabled",true);developer=Config.Bind("General","DeveloperMenu",true);advancedMode=Config.Bind("General","AdvancedMenu",false);LoadSettings();harmony=new Harmony(Guid);
  Hook("LevelGenerator","Start",0,nameof(LevelStart),null);Hook("EnemyDirector","AmountSetup",0,null,nameof(EnemyPlan));Hook("EnemyParent","Spawn",0,nameof(BeforeSpawn),null);Hook("EnemyParent","SpawnRPC",1,nameof(BeforeSpawnRpc),nameof(AfterSpawnRpc));Hook("EnemyParent","Despawn",0,nameof(BeforeDespawn),nameof(AfterDespawn),nameof(FinalDespawn));Hook("EnemyHealth","OnSpawn",0,nameof(HealthBeforeSpawn),null);
  Hook("EnemyNavMeshAgent","UpdateAgent",2,nameof(SpeedPrefix),null);Hook("EnemyNavMeshAgent","OverrideAgent",3,nameof(SpeedPrefix),null);
  Hook("ValuableDirector","SpawnValuable",2,nameof(BeforeLoot),nameof(AfterLoot),nameof(FinalLoot));Hook("ValuableObject","Awake",0,null,nameof(ValuableAwake));Hook("ValuableObject","DollarValueSetLogic",0,nameof(ValuePrefix),nameof(ValuePostfix));
  Hook("ExtractionPoint","StateComplete",0,nameof(BeforeExtraction),nameof(AfterExtraction));
  Hook("ExtractionPoint","StateTaxReturn",0,nameof(BeforeExtraction),nameof(AfterExtraction));
  Hook("TruckScreenText","GotoNextLevel",0,nameof(BeforeDeparture),null);InstallInputIsolation();InstallMultiplayerAndEconomy();InstallExtendedGeneration();Log("Torvora's Toolkit "+Version+" loaded; defaults preserve vanilla.");}
 /// <summary>
 /// Requires exactly one declared method with the given name and parameter count. A failure is
 /// recorded as FAILED and logged, and the remaining hooks are still installed. Priority 800 is
 /// Harmony's First, so the despawn and spawn-RPC prefixes and the spawn-RPC postfix run ahead of
 /// the mutant plugin. The value postfix uses priority 0 (Last) and is ordered after that plugin.
 /// </summary>
 private void Hook(string t,string m,int count,string pre,string post=null,string final=null){try{var type=T(t);var methods=type==null?new System.Reflection.MethodInfo[0]:HarmonyLib.AccessTools.GetDeclaredMethods(type).Where(x=>x.Name==m&&x.GetParameters().Length==count).ToArray();if(methods.Length!=1)throw new Exception("Missing or ambiguous target");HarmonyMethod prefix=H(pre),postfix=H(post);if((pre=="BeforeDespawn"||pre=="BeforeSpawnRpc")){prefix.before=new[]{MutantGuid};prefix.priority=800;}if(post=="ValuePostfix"){postfix.after=new[]{MutantGuid};postfix.priority=0;}if(post=="AfterSpawnRpc"){postfix.before=new[]{MutantGuid};postfix.priority=800;}harmony.Patch(methods[0],prefix,postfix,null,H(final));patches.Add(t+"."+m+" : installed");}catch(Exception e){patches.Add(t+"."+m+" : FAILED");Logger.LogError(t+"."+m+" "+e);}
 // A null name yields no HarmonyMethod, and Patch then leaves that slot unpatched.
 HarmonyMethod H(string a)=>a==null?null:new HarmonyMethod(typeof(Plugin),a);}
 /// <summary>
 /// Saved values overwrite matching keys in permanent. A parse error throws before any merge, so
 /// the store is left untouched.
 /// </summary>
 private void LoadSettings(){try{if(File.Exists(settingsFile)){var saved=JsonConvert.DeserializeObject<Dictionary<string,int>>(File.ReadAllText(settingsFile));if(saved!=null)foreach(var kv in saved)permanent[kv.Key]=kv.Value;}}catch(Exception e){Logger.LogWarning(e);}}
 /// <summary>
 /// Writes to a temporary file and then swaps it in, keeping a .bak copy. An interrupted write
 /// therefore never truncates the existing settings file.
 /// </summary>
 private void Save(){if(!Host())return;try{string temp=settingsFile+".tmp";File.WriteAllText(temp,JsonConvert.SerializeObject(permanent,Formatting.Indented));if(File.Exists(settingsFile))File.Replace(temp,settingsFile,settingsFile+".bak");else File.Move(temp,settingsFile);}catch(Exception e){Error("Save",e);}}
 /// <summary>
 /// qaGeneration is incremented rather than cleared, while the other per-level state is emptied.
 /// </summary>
 private void ClearCounters(){ResetMutantCounters();scanAt=0;qaConfirmed=false;qaGeneration++;qaOverrides=null;capParentsFrame=-1;externalPending.Clear();externalLootRecorded.Clear();lives.Clear();spawnCounts.Clear();lootCounts.Clear();orbRules.Clear();countedOrbs.Clear();ResetGeneration();originalHealth.Clear();logTimes.Clear();totalSpawns=totalDrops=totalLoot=0;paused=false;currentOrb=null;}
 private static void LevelStart(){if(!Host())return;try{P.ClearCounters();P.ResetEconomy();P.level.Clear();if(!InLevel())return;foreach(var item in P.pending){if(item.Key.StartsWith("0:"))P.permanent[item.Key.Substring(2)]=item.Value;else if(item.Key.StartsWith("1:"))P.run[item.Key.Substring(2)]=item.Value;else P.level[item.Key.Substring(2)]=item.Value;}if(P.pending.Keys.Any(key=>key.StartsWith("0:")))P.Save();P.pending.Clear();P.levelNumber=Math.Max(1,I(S("RunManager"),"levelsCompleted")+1);P.Log("Level transition; counters reset (level "+P.levelNumber+").");}catch(Exception e){P.Error("Level reset",e);}}
 /// <summary>
 /// Lazily yields one enemy name for each spawn entry whose prefab, or the entry itself as a
 /// GameObject, contains an EnemyParent, including inactive children.
 /// </summary>
 private static IEnumerable<string> Members(object setup){
  // Authored setup classes identify enemies without instantiating prefabs during scan.
  foreach(var spawn in Items(Get(setup,"spawnObjects"))){GameObject prefab=Get(spawn,"Prefab") as GameObject??spawn as GameObject;Type p=T("EnemyParent");if(prefab!=null&&p!=null){var parent=prefab.GetComponentInChildren(p,true);if(parent!=null)yield return EnemyName(parent);}}}
 /// <summary>
 /// An enemy that appears in several setups maps to the last setup scanned.
 /// </summary>
 private void AddSetup(object x){foreach(string n in Members(x))if(!string.IsNullOrEmpty(n)){enemyNames.Add(n);enemySetups[n]=x;}}
 /// <summary>
 /// lootRefs records an entry only when a Prefab object was found. Name-only entries are listed but
 /// have no reference.
 /// </summary>
 private void AddLoot(object x){if(!Exists(x))return;if(x is Component||x is GameObject){string k=LootName(x);if(k!="")lootNames.Add(k);return;}var p=Get(x,"Prefab") as UnityEngine.Object;string n=p?.name??Get(x,"PrefabName") as string??Get(x,"prefabName") as string??(x as UnityEngine.Object)?.name;n=Clean(n);if(n!=""){lootNames.Add(n);if(p!=null)lootRefs[n]=x;}}
 private void Discover(){
  object enemies=S("EnemyDirector");foreach(string t in tiers)foreach(object x in Items(Get(enemies,t)))AddSetup(x);foreach(object e in Parents())enemyNames.Add(EnemyName(e));
  // Valuables found in the scene are added too, but orbs are skipped.
  object valuables=S("ValuableDirector");foreach(string t in lootLists)foreach(object x in Items(Get(valuables,t)))AddLoot(x);foreach(object v in Find("ValuableObject"))if(!IsOrb(v))AddLoot(v);
  // Mod-provided data is discovered as authored data, without spawning prefabs during scan.
  var modEnemies=T("REPOLib.Modules.Enemies");var modValuables=T("REPOLib.Modules.Valuables");if(modEnemies!=null)foreach(var x in Items(Get(modEnemies,"AllEnemies")))AddSetup(x);if(modValuables!=null)foreach(var x in Items(Get(modValuables,"AllValuables")))AddLoot(x);}
 /// <summary>
 /// The minimum and maximum levels are inclusive, and -1 ignores that bound. With min 3 and max 5,
 /// level 2 is refused. allow=0 disables the enemy at any level.
 /// </summary>
 private bool EnemyAllowed(string n){int min=R("enemy",n,"min level"),max=R("enemy",n,"max level");return R("enemy",n,"allow")!=0&&(min<0||levelNumber>=min)&&(max<0||levelNumber<=max);}
 /// <summary>
 /// Groups with no identified members always pass. Duplicate names are counted together: with a cap
 /// of 2, one already assigned and a group holding two of that enemy, 1+2&gt;2 refuses the group.
 /// </summary>
 private bool GroupAllowed(string[] members,Dictionary<string,int> assigned,int total){if(members.Length==0)return true;int cap=R("enemy","*","max assigned");if(cap>=0&&total+members.Length>cap)return false;foreach(var g in members.GroupBy(n=>n)){int gcap=R("enemy",g.Key,"max assigned");if(!EnemyAllowed(g.Key)||gcap>=0&&ReadCount(assigned,g.Key)+g.Count()>gcap)return false;}return true;}
 /// <summary>
 /// Leaves the plan alone when the list is read-only or totalAmount falls outside the list bounds.
 /// Each of the first total groups must pass GroupAllowed and a chance roll for each member.
 /// Random.Range(0,100) gives 0–99, so a chance of 30 passes on rolls below 30. A refused group is
 /// dropped, or, when replace excluded is 1, swapped for a random allowed group from the tier
 /// lists, possibly one already used.
 /// </summary>
 private static void EnemyPlan(object __instance){if(!Rules()||!P.HasCategory("enemy"))return;try{if(!(Get(__instance,"enemyList") is IList list)||list.IsReadOnly)return;int total=I(__instance,"totalAmount");if(total<0||total>list.Count)return;var assigned=new Dictionary<string,int>();var result=new List<object>();int count=0;bool replace=P.R("enemy","*","replace excluded")==1;var universe=tiers.SelectMany(t=>Items(Get(__instance,t))).Distinct().ToArray();bool modified=false;foreach(object source in list.Cast<object>().Take(total)){object selected=source;var members=Members(source).ToArray();bool ok=P.GroupAllowed(members,assigned,count);if(ok&&members.Any(s=>P.R("enemy",s,"spawn chance percent")>=0&&UnityEngine.Random.Range(0,100)>=P.R("enemy",s,"spawn chance percent")))ok=false;if(!ok&&replace){var replacements=universe.Where(z=>!ReferenceEquals(z,source)).Select(z=>new{z,m=Members(z).ToArray()}).Where(z=>z.m.Length!=0&&P.GroupAllowed(z.m,assigned,count)&&z.m.All(s=>P.R("enemy",s,"spawn chance percent")!=0)).ToArray();if(replacements.Length!=0){var replacement=replacements[UnityEngine.Random.Range(0,replacements.Length)];selected=replacement.z;members=replacement.m;ok=true;}}if(!ok){modified=true;continue;}if(!ReferenceEquals(selected,source))modified=true;result.Add(selected);foreach(string n in members)Inc(assigned,n);count+=members.Length;}
  // A true result from AdjustEnemyPlan forces the rewrite even when no group was dropped.
  if(P.AdjustEnemyPlan(__instance,result,assigned,ref count,total))modified=true;
  if(!modified)return;
  // The lists are filled in place so the director keeps its own references. The current list is
  // rewritten only when it is a different object from enemyList.
  list.Clear();foreach(object x in result)list.Add(x);if(Get(__instance,"enemyListCurrent") is IList cur&&!cur.IsReadOnly&&!ReferenceEquals(cur,list)){cur.Clear();foreach(object x in result)cur.Add(x);}
  // Resetting the index and total makes the director walk the new list from its start.
  Set(__instance,"enemyListIndex",0);Set(__instance,"totalAmount",result.Count);P.Log("Generation plan: "+total+" groups -> "+result.Count+" groups / "+count+" identified enemies.");}catch(Exception e){P.Error("Enemy generation",e);}}
 private bool CanSpawn(object p)=>CanSpawn(p,out _);
 /// <summary>
 /// Returns true without checks when rules are inactive, or when not paused and no enemy rules
 /// exist. The checks run in order and the first failure gives the reason. The respawn caps compare
 /// Spawns-1, so with max respawns 2 the check blocks once Spawns reaches 3. A negative Delay skips
 /// the timer.
 /// </summary>
 private bool CanSpawn(object p,out string reason){reason=null;if(!Rules()||(!paused&&!HasCategory("enemy")))return true;Life l=State(p);string n=l.Name;l.Variant=MutantKey(p);if(Active(p)){reason="already active";return false;}int globalCap=R("enemy","*","max active"),typeCap=R("enemy",n,"max active");if(!EnemyAllowed(n))reason="disabled or level restricted";else if((globalCap>=0||typeCap>=0)&&ActiveCapReached(n,globalCap,typeCap))reason="concurrent cap";else if(Limit(totalSpawns,R("enemy","*","max spawns"))||Limit(ReadCount(spawnCounts,n),R("enemy",n,"max spawns")))reason="lifetime spawn cap";else if(!MutantAllowed(p,l.Variant,out string variantReason))reason=variantReason;else if(l.Spawns>0){if(paused||R("enemy",n,"respawn")==0||Limit(l.Spawns-1,R("enemy",n,"max respawns"))||MutantSpecific("enemy",l.Variant,"respawn")==0||Limit(l.Spawns-1,MutantSpecific("enemy",l.Variant,"max respawns")))reason="respawn blocked";else if(R("enemy",n,"after extraction")==1&&I(S("RoundDirector"),"extractionPointsCompleted")==0)reason="waiting for extraction";else if(l.DespawnedAt>=0&&Delay(l)>=0&&Time.time-l.DespawnedAt<Delay(l))reason="respawn timer";}
  // Identical denial messages are throttled by Block. The parent's DespawnedTimer field is set to
  // 0.25.
  if(reason==null)return true;Block(n+" spawn denied: "+reason);Set(p,"DespawnedTimer",0.25f);return false;}
 /// <summary>
 /// Both caps count only parents that report Spawned. With a global cap of 5 and five active
 /// parents, the cap is reached.
 /// </summary>
 private bool ActiveCapReached(string n,int globalCap,int typeCap){var active=CapParents().Where(Active).ToArray();return Limit(active.Length,globalCap)||Limit(active.Count(x=>EnemyName(x)==n),typeCap);}
 /// <summary>
 /// A variant value of -2 disables the timer, and a variant of 0 or more replaces the base delay
 /// and turns off the random range. The random delay is rolled once per Life and cached, so both
 /// Delay calls in CanSpawn agree.
 /// </summary>
 private float Delay(Life l){int baseDelay=R("enemy",l.Name,"respawn seconds"),min=R("enemy",l.Name,"respawn min seconds"),max=R("enemy",l.Name,"respawn max seconds"),variant=MutantSpecific("enemy",l.Variant,"respawn seconds");if(variant==-2)return -1;if(variant>=0){baseDelay=variant;min=max=-1;}float d=baseDelay;if(min>=0&&max>=min){if(l.RandomDelay<0)l.RandomDelay=UnityEngine.Random.Range((float)min,(float)max);d=l.RandomDelay;}
  // With 60 seconds, 25 percent and level 3, the delay is 60×0.75² = 33.75. Percent is clamped at
  // 100, which gives 0 above level 1, and an unset delay stays -1.
  int percent=R("enemy",l.Name,"respawn reduction percent per level");if(d>=0&&percent>=0)d=(float)(d*Math.Pow(1-Math.Min(100,percent)/100.0,levelNumber-1));return d;}
 /// <summary>
 /// Returning false skips the game's Spawn. An exception also denies the spawn, and the QA observer
 /// receives the message as the reason.
 /// </summary>
 private static bool BeforeSpawn(object __instance){if(!Rules()){P?.ObserveQaSpawn(__instance,true,"rules inactive");return true;}try{bool allowed=P.CanSpawn(__instance,out string reason);P.ObserveQaSpawn(__instance,allowed,reason??"allowed");return allowed;}catch(Exception e){P.ObserveQaSpawn(__instance,false,"guard exception: "+(e.InnerException??e).Message);P.Error("Spawn guard",e);return false;}}
 /// <summary>
 /// __state tells the postfix whether this RPC began on the host, inside a level, with the parent
 /// not yet active.
 /// </summary>
 private static void BeforeSpawnRpc(object __instance,out bool __state){if(P!=null&&P.mutantAdapter)EnemyName(__instance);__state=P!=null&&InLevel()&&Host()&&!Active(__instance);}
}
