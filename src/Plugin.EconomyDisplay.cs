/*
 * Builds, shares and draws an end-of-level money summary, and holds spawns and loot made by other
 * mods to the configured limits. The host turns a settlement plan into an EconomyView, applies it
 * locally and sends it over Photon. Other clients accept it only from the first and current
 * master, with a higher sequence number and sane amounts. An IMGUI overlay then shows either a
 * short-lived live estimate or a timed final panel. Harmony prefixes deny enemy or valuable spawns
 * from other mods that would pass the caps, and postfixes count what did spawn. Pending enemy
 * reservations count against the caps until they resolve.
 */
using BepInEx; using BepInEx.Configuration; using BepInEx.Bootstrap; using HarmonyLib; using ExitGames.Client.Photon; using Photon.Pun; using Photon.Realtime;
using Newtonsoft.Json; using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Linq.Expressions; using System.Reflection; using System.Text; using System.Text.RegularExpressions; using System.Threading; using UnityEngine;
namespace Torvora.Toolkit {
public sealed partial class Plugin : BaseUnityPlugin {
 /// <summary>
 /// Self-checks for PlanSettlement that assert only outputs. For example, the first two cases
 /// differ only in the sixth argument (0 vs 20000) and eighth (2 vs 1); the second expects BonusK
 /// 20 and CurrencyAfterK 146.
 /// </summary>
 void EconomyQa(){
  Case("Economy preserves opening funds",()=>{SettlementPlan p=PlanSettlement(50,90,150,190,100,0,20,2,true,-1,100);return p.AppliedPenaltyK==40&&p.CurrencyAfterK==110&&p.HaulAfterK==150;});
  Case("Economy includes truck bonus",()=>{SettlementPlan p=PlanSettlement(50,90,150,190,100,20000,20,1,true,-1,100);return p.BonusK==20&&p.AppliedPenaltyK==24&&p.CurrencyAfterK==146;});
  // The requested penalty (105) is larger than the applied one (25), so the display footnotes
  // later fire on RequestedK > PenaltyK.
  Case("Economy 100% maximum and spent funds",()=>{SettlementPlan p=PlanSettlement(50,90,70,190,100,5000,50,5,true,-1,100);return p.RequestedPenaltyK==105&&p.AppliedPenaltyK==25&&p.CurrencyAfterK==50;});
  // A sixth argument of 1999 is expected to give BonusK 1, not 2.
  Case("Economy native precision",()=>{SettlementPlan p=PlanSettlement(50,90,150,190,100,1999,0,0,true,-1,100);return p.BonusK==1&&p.CurrencyAfterK==151;});
  Case("Economy invalid ledger does not debit",()=>PlanSettlement(50,90,150,190,100,10000,20,1,false,-1,100).AppliedPenaltyK==0);
  Case("Fixed penalty and percentage ceiling",()=>PlanSettlement(50,90,150,190,100,0,20,2,true,40000,30).AppliedPenaltyK==30);
 }
 /// <summary>
 /// Amounts are kept in thousands; Cash(146) gives "$146,000" with invariant grouping whatever the
 /// player's locale.
 /// </summary>
 static string Cash(long k)=>"$"+(k*1000L).ToString("N0",System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Widens BonusK before the sum; for the demo view 100 + 20 - 48 = 72, shown as "$72,000".
 /// </summary>
 static long Net(EconomyView v)=>v.ExtractionK+(long)v.BonusK-v.PenaltyK;
 bool FinancialDisplayEnabled()=>R("escape","*","truck orbs")==1||R("escape","*","head mode")>0;
 /// <summary>
 /// LedgerValid comes from the plugin's current ledgerValid field, not from the plan; a null Orbs
 /// array counts as zero orbs.
 /// </summary>
 EconomyView ToEconomyView(SettlementPlan p,bool final)=>new EconomyView{Level=levelNumber,ExtractionK=p.ExtractionK,BonusK=p.BonusK,PenaltyK=p.AppliedPenaltyK,RequestedK=p.RequestedPenaltyK,Missing=p.MissingHeads,Rate=p.Rate,BalanceK=p.CurrencyAfterK,Mode=p.HeadMode,OrbCount=p.Orbs==null?0:p.Orbs.Length,LedgerValid=ledgerValid,FixedPenalty=p.FixedPenalty,Final=final};
 /// <summary>
 /// Both sequence counters go back to zero, so a client accepts sequence 1 again after this runs.
 /// </summary>
 void ClearEconomyDisplayRoom(){liveEconomy=lastEconomy=demoEconomy=null;liveEconomyUntil=finalEconomyUntil=demoEconomyUntil=0f;economySequence=receivedEconomySequence=0;}
 /// <summary>
 /// Only the host publishes. The view is applied locally before sending, so the host sees it even
 /// when no broadcast happens. Final views flush outgoing commands at once instead of waiting for
 /// the next regular send.
 /// </summary>
 void PublishEconomyView(EconomyView view){if(!Host())return;view.Sequence=++economySequence;AcceptEconomyView(view);if(authorityRoom!=null&&!migrated&&PhotonNetwork.IsMasterClient){PhotonNetwork.RaiseEvent(RulesEvent,new object[]{EconomyDisplayMagic,JsonConvert.SerializeObject(view)},new RaiseEventOptions{Receivers=ReceiverGroup.Others},SendOptions.SendReliable);if(view.Final)PhotonNetwork.SendAllOutgoingCommands();}}
 /// <summary>
 /// A final view replaces any live one and gets 14 seconds of painted time, inside a 90-second
 /// wall-clock ceiling. A live view expires 5 seconds after arrival, so the tick must keep
 /// republishing it.
 /// </summary>
 void AcceptEconomyView(EconomyView v){if(v.Final){lastEconomy=v;finalEconomyUntil=Time.unscaledTime+90f;finalVisibleSeconds=14f;lastEconomyPaintFrame=-1;liveEconomy=null;liveEconomyUntil=0f;}else{liveEconomy=v;liveEconomyUntil=Time.unscaledTime+5f;}}
 /// <summary>
 /// Drops the event unless this client is not master, the room has not migrated, and the sender is
 /// both the initial and the current master. Sequence must rise strictly, so duplicates and
 /// reordered events are ignored. The penalty may not exceed extraction plus bonus nor the
 /// requested amount, and Mode must be 0 to 2.
 /// </summary>
 void ReceiveEconomyDisplay(EventData ev,string json){if(authorityRoom==null||migrated||PhotonNetwork.IsMasterClient||ev.Sender!=initialMaster||ev.Sender!=authorityRoom.MasterClientId||json.Length>2048)return;EconomyView v=JsonConvert.DeserializeObject<EconomyView>(json);if(v==null||v.Sequence<=receivedEconomySequence||v.Level<1||v.ExtractionK<0||v.BonusK<0||v.PenaltyK<0||v.RequestedK<v.PenaltyK||v.PenaltyK>(long)v.ExtractionK+v.BonusK||v.BalanceK<0||v.Missing<0||v.Rate<0||v.Mode<0||v.Mode>2||v.OrbCount<0)return;receivedEconomySequence=v.Sequence;AcceptEconomyView(v);}
 /// <summary>
 /// Any failed precondition clears the live view so a stale estimate disappears. Negative opening
 /// values mean the opening funds are not known yet, so it returns without clearing.
 /// </summary>
 void EconomyDisplayTick(){if(!Host()||qaBusy||!modEnabled.Value||!InLevel()||!SuccessfulDepartureReady()||settled||departurePlan!=null||!FinancialDisplayEnabled()){liveEconomy=null;return;}try{if(openingCurrencyK<0||openingHaulK<0)return;PublishEconomyView(ToEconomyView(BuildDeparturePlan(MissingHeads().ToArray(),false),false));}catch(Exception e){Block("Economy preview unavailable: "+e.Message);}}
 /// <summary>
 /// With the display turned off, a final panel still appears if money actually moved through a
 /// bonus or penalty.
 /// </summary>
 void ShowCommittedEconomy(SettlementPlan p){if(!FinancialDisplayEnabled()&&p.BonusK==0&&p.AppliedPenaltyK==0)return;try{PublishEconomyView(ToEconomyView(p,true));}catch(Exception e){Error("Economy display broadcast",e);}}
 /// <summary>
 /// Local preview only, never published. Its numbers are consistent: net 72 plus a prior 50 gives
 /// balance 122.
 /// </summary>
 void DemoEconomyDisplay(){if(!Host())return;demoEconomy=new EconomyView{Final=true,Level=levelNumber,ExtractionK=100,BonusK=20,PenaltyK=48,RequestedK=48,Missing=2,Rate=20,BalanceK=122,Mode=1,OrbCount=2,LedgerValid=true};demoEconomyUntil=Time.unscaledTime+14f;Close();}
 /// <summary>
 /// Built once, on first use inside OnGUI, because GUI.skin is only readable there; economyTitle
 /// being non-null marks all five styles as ready.
 /// </summary>
 void EnsureEconomyStyles(){if(economyTitle!=null)return;economyTitle=new GUIStyle(GUI.skin.label){fontSize=26,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,wordWrap=false};economyLabel=new GUIStyle(GUI.skin.label){fontSize=21,alignment=TextAnchor.MiddleLeft,wordWrap=false};economyAmount=new GUIStyle(GUI.skin.label){fontSize=31,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleRight,wordWrap=false};economyTotal=new GUIStyle(economyTitle){fontSize=43};economySmall=new GUIStyle(GUI.skin.label){fontSize=15,alignment=TextAnchor.MiddleCenter,wordWrap=false};}
 /// <summary>
 /// Sets the color on the shared style each call, so every caller must pass its color.
 /// </summary>
 void EconomyText(Rect rect,string text,GUIStyle style,Color color){style.normal.textColor=color;GUI.Label(rect,text,style);}
 /// <summary>
 /// Tints the white texture and then resets GUI.color so later draws are not tinted.
 /// </summary>
 void EconomyRect(Rect rect,Color color){GUI.color=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=Color.white;}
 /// <summary>
 /// The label gets 55% of the width from the left and the amount 52% from 48%. They overlap, but
 /// alignment keeps them apart: for w = 642 the label spans 0–353 and the amount 308–642.
 /// </summary>
 void EconomyRow(float x,float y,float w,string label,string amount,Color c){EconomyText(new Rect(x,y,w*.55f,40),label,economyLabel,Ink);EconomyText(new Rect(x+w*.48f,y,w*.52f,40),amount,economyAmount,c);}
 /// <summary>
 /// Example: Mode 1, Missing 2, Rate 20 and no fixed penalty give "2 missing heads | 20% each".
 /// </summary>
 string EconomyHeads(EconomyView v){if(v.Mode==2)return v.Missing+" missing heads | recovery required";return v.Mode==1?v.Missing+" missing heads"+(v.FixedPenalty?" | fixed penalty":" | "+v.Rate+"% each"):"Head penalty disabled";}
 /// <summary>
 /// Draws only on Repaint, in priority demo, then final, then live (live only in a level). The
 /// final countdown drops once per frame by at most 0.1 s, so a hitch does not use up the display.
 /// Scale fits a 1440×850 layout with a floor of 0.35: at 1920×1080 it is 1.27, giving about
 /// 1512×850 logical units. All GUI state changed here is restored in finally.
 /// </summary>
 void DrawEconomyOverlay(){if(Event.current.type!=EventType.Repaint||migrated)return;float now=Time.unscaledTime;bool demo=demoEconomy!=null&&now<demoEconomyUntil;EconomyView v=demo?demoEconomy:lastEconomy!=null&&now<finalEconomyUntil&&finalVisibleSeconds>0?lastEconomy:liveEconomy!=null&&now<liveEconomyUntil&&InLevel()?liveEconomy:null;if(v==null)return;if(v.Final&&!demo&&lastEconomyPaintFrame!=Time.frameCount){lastEconomyPaintFrame=Time.frameCount;finalVisibleSeconds-=Mathf.Min(0.1f,Time.unscaledDeltaTime);}Matrix4x4 matrix=GUI.matrix;Color color=GUI.color,contentColor=GUI.contentColor,background=GUI.backgroundColor;int depth=GUI.depth;try{EnsureEconomyStyles();GUI.depth=-9000;GUI.backgroundColor=GUI.contentColor=GUI.color=Color.white;float scale=Mathf.Max(.35f,Mathf.Min(Screen.width/1440f,Screen.height/850f));GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(scale,scale,1));float w=Screen.width/scale,h=Screen.height/scale;if(v.Final){float pw=Mathf.Min(690f,w-32f),ph=365f,x=(w-pw)/2,y=(h-ph)/2;EconomyRect(new Rect(x,y,pw,ph),new Color32(17,21,26,248));EconomyRect(new Rect(x,y,pw,4),Accent);EconomyText(new Rect(x+10,y+12,pw-20,40),demo?"TEST DISPLAY | NO MONEY CHANGED":"LEVEL "+v.Level+" | FINAL SETTLEMENT",economyTitle,Accent);EconomyRow(x+24,y+61,pw-48,"Extraction revenue",Cash(v.ExtractionK),Ink);EconomyRow(x+24,y+106,pw-48,"Truck Soul Orb bonus ("+v.OrbCount+")","+"+Cash(v.BonusK),EconomyGreen);EconomyRow(x+24,y+151,pw-48,"Missing crew penalty","-"+Cash(v.PenaltyK),EconomyRed);EconomyText(new Rect(x+12,y+193,pw-24,24),EconomyHeads(v),economySmall,Muted);EconomyRect(new Rect(x+24,y+224,pw-48,1),Muted);EconomyText(new Rect(x+10,y+232,pw-20,26),v.LedgerValid?"FINAL LEVEL REVENUE":"TRACKED LEVEL REVENUE",economySmall,Accent);EconomyText(new Rect(x+10,y+258,pw-20,45),Cash(Net(v)),economyTotal,Accent);EconomyText(new Rect(x+10,y+306,pw-20,24),"New bank balance: "+Cash(v.BalanceK),economySmall,Ink);if(!v.LedgerValid||v.RequestedK>v.PenaltyK)EconomyText(new Rect(x+10,y+332,pw-20,24),v.LedgerValid?"Penalty limited to protect opening funds":"Ledger incomplete: tracked income may be incomplete",economySmall,Accent);}else{float pw=Mathf.Min(465f,w-24f),ph=162f,x=w-pw-18f,y=Mathf.Max(105f,h*.2f);EconomyRect(new Rect(x,y,pw,ph),new Color32(17,21,26,235));EconomyRect(new Rect(x,y,pw,3),Accent);EconomyText(new Rect(x+10,y+5,pw-20,28),"ESCAPE | ESTIMATED REWARDS",economySmall,Accent);EconomyRow(x+14,y+35,pw-28,"Truck orbs ("+v.OrbCount+")","+"+Cash(v.BonusK),EconomyGreen);EconomyRow(x+14,y+76,pw-28,"Crew penalty","-"+Cash(v.PenaltyK),EconomyRed);EconomyText(new Rect(x+8,y+119,pw-16,32),EconomyHeads(v),economySmall,v.Mode==2&&v.Missing>0?EconomyRed:Muted);}}finally{GUI.matrix=matrix;GUI.color=color;GUI.contentColor=contentColor;GUI.backgroundColor=background;GUI.depth=depth;}}
 /// <summary>
 /// Shows the last final view with no expiry check, so it stays in the menu after the overlay times
 /// out.
 /// </summary>
 void DrawEconomyMenuSummary(){EconomyView v=lastEconomy;if(v==null)return;Section("Last completed settlement | Level "+v.Level);GUILayout.Label("Extraction revenue: "+Cash(v.ExtractionK),fieldLabel);GUILayout.Label("Truck Soul Orb bonus: +"+Cash(v.BonusK),fieldLabel);GUILayout.Label("Missing crew penalty: -"+Cash(v.PenaltyK),fieldLabel);Hint(EconomyHeads(v));GUILayout.Label((v.LedgerValid?"Final level revenue: ":"Tracked level revenue: ")+Cash(Net(v)),heading);Hint("Bank balance after departure: "+Cash(v.BalanceK));if(!v.LedgerValid||v.RequestedK>v.PenaltyK)Hint("Penalty limited to protect opening funds or because the ledger was incomplete.");}
 /// <summary>
 /// Loops over a snapshot so entries can be removed during the loop. A reservation ends when its
 /// parent is gone or active, 20 seconds pass, or a spawn was recorded for it.
 /// </summary>
 void PruneReservations(){var now=Time.unscaledTime;foreach(var kv in externalPending.ToArray()){if(!Exists(kv.Value.Parent)||Active(kv.Value.Parent)||now>=kv.Value.Until||ReadLifeSpawns(kv.Key)>0)externalPending.Remove(kv.Key);}}
 /// <summary>
 /// Returns 0 for ids with no life record.
 /// </summary>
 int ReadLifeSpawns(int id)=>lives.TryGetValue(id,out var life)?life.Spawns:0;
 /// <summary>
 /// Keyed by ID, so reserving the same parent again replaces the entry and restarts its 20-second
 /// window.
 /// </summary>
 void ReserveExternal(object parent){if(!Exists(parent)||Active(parent)||ReadLifeSpawns(ID(parent))>0)return;externalPending[ID(parent)]=new ExternalReservation{Parent=parent,Name=EnemyName(parent),Until=Time.unscaledTime+20f};}
 /// <summary>
 /// A negative cap means unlimited; the long sum cannot overflow. Example: current 4, add 2, cap 5
 /// gives 6 &gt; 5, so true.
 /// </summary>
 static bool WouldExceed(int current,int add,int cap){return cap>=0&&current+(long)add>cap;}
 /// <summary>
 /// Pending reservations count as both active and spawned, so several quick requests cannot slip
 /// past a cap before any enemy activates. Members are grouped by name: ["A","A","B"] checks A with
 /// 2 and B with 1 against the per-type caps.
 /// </summary>
 bool AllowExternalGroup(string[] members,out string reason){reason="";if(!Rules()||!HasCategory("enemy"))return true;if(members.Length==0)return true;PruneReservations();object[] active=Parents().Where(Active).ToArray();int pending=externalPending.Count;if(WouldExceed(active.Length+pending,members.Length,R("enemy","*","max active"))||WouldExceed(totalSpawns+pending,members.Length,R("enemy","*","max spawns"))){reason="global active or lifetime cap";return false;}foreach(var g in members.GroupBy(x=>x)){int pendingType=externalPending.Values.Count(x=>x.Name==g.Key);if(!EnemyAllowed(g.Key)){reason=g.Key+" disabled or level restricted";return false;}if(WouldExceed(active.Count(x=>EnemyName(x)==g.Key)+pendingType,g.Count(),R("enemy",g.Key,"max active"))||WouldExceed(ReadCount(spawnCounts,g.Key)+pendingType,g.Count(),R("enemy",g.Key,"max spawns"))){reason=g.Key+" active or lifetime cap";return false;}}return true;}
 /// <summary>
 /// Each hook is installed only when its target type exists; otherwise a status line is added to
 /// patches instead.
 /// </summary>
 void InstallExternalGuards(){if(T("LobbyWarden.Spawner")!=null)Hook("LobbyWarden.Spawner","Make",4,"WardenSpawnGuard","WardenSpawnResult",null);else patches.Add("Lobby Warden integration: not installed");if(T("REPOLib.Modules.Valuables")!=null)Hook("REPOLib.Modules.Valuables","SpawnValuable",3,"LibLootGuard","LibLootResult",null);else patches.Add("REPOLib valuable integration: not installed");if(T("REPOLib.Modules.Enemies")!=null)Hook("REPOLib.Modules.Enemies","SpawnEnemy",4,"LibSpawnGuard","LibSpawnResult",null);else patches.Add("REPOLib enemy integration: not installed");}
 /// <summary>
 /// Accepts either an object with a Prefab member or a GameObject itself, and searches inactive
 /// children too.
 /// </summary>
 static object PrefabParent(object prefabRef){var go=Get(prefabRef,"Prefab")as GameObject??prefabRef as GameObject;var et=T("EnemyParent");return go!=null&&et!=null?go.GetComponentInChildren(et,true):null;}
 /// <summary>
 /// Harmony prefix: returning false skips the spawn and leaves the result null. The enemy check
 /// comes first, and the loot check applies only to regular valuables. On an exception the original
 /// spawn runs.
 /// </summary>
 static bool WardenSpawnGuard(object __0,ref GameObject __result){if(!Rules()||!P.HasCategory("enemy")&&!P.HasCategory("loot"))return true;try{object parent=PrefabParent(__0);if(Exists(parent)){if(P.AllowExternalGroup(new[]{EnemyName(parent)},out string reason))return true;__result=null;P.Block("Lobby Warden spawn denied: "+reason);return false;}var go=Get(__0,"Prefab")as GameObject;if(go!=null&&P.HasCategory("loot")&&IsRegularValuable(go)&&!P.AllowExternalLoot(LootName(__0))){__result=null;P.Block("Lobby Warden valuable denied: "+LootName(__0));return false;}return true;}catch(Exception e){P.Error("Lobby Warden integration",e);return true;}}
 /// <summary>
 /// Postfix: a spawned enemy becomes a reservation, and a regular valuable is counted.
 /// </summary>
 static void WardenSpawnResult(object __0,GameObject __result){if(P==null||!Host()||!InLevel()||__result==null)return;try{var parent=__result.GetComponentInChildren(T("EnemyParent"),true);if(Exists(parent)){if(Rules()&&P.HasCategory("enemy"))P.ReserveExternal(parent);}else if(IsRegularValuable(__result))P.RecordExternalLoot(LootName(__0),__result);}catch(Exception e){P.Error("Lobby Warden result",e);}}
 /// <summary>
 /// Valuables that carry an EnemyValuable component are excluded; if that type is absent, every
 /// ValuableObject counts as regular.
 /// </summary>
 static bool IsRegularValuable(GameObject obj){var vt=T("ValuableObject");var enemy=T("EnemyValuable");return obj!=null&&vt!=null&&obj.GetComponentInChildren(vt,true)!=null&&(enemy==null||obj.GetComponentInChildren(enemy,true)==null);}
 /// <summary>
 /// A negative chance rule always allows the spawn. Range(0,100) gives 0–99, so 30 passes 30% of
 /// the time and 100 always passes.
 /// </summary>
 bool AllowExternalLoot(string n)=>LootAllowed(n)&&!LootBudgetReached()&&!Limit(totalLoot,R("loot","*","max count"))&&(R("loot",n,"spawn chance percent")<0||UnityEngine.Random.Range(0,100)<R("loot",n,"spawn chance percent"));
 /// <summary>
 /// The instance-ID set makes sure the same object is counted once even if two hooks report it.
 /// </summary>
 void RecordExternalLoot(string n,GameObject obj){if(obj==null||!externalLootRecorded.Add(obj.GetInstanceID()))return;Inc(lootCounts,n);totalLoot++;Log(n+" external valuable #"+ReadCount(lootCounts,n));}
 static bool LibLootGuard(object __0,ref GameObject __result){if(!Rules()||!P.HasCategory("loot"))return true;try{string n=LootName(__0);if(P.AllowExternalLoot(n))return true;P.Block("REPOLib valuable denied: "+n);__result=null;return false;}catch(Exception e){P.Error("REPOLib valuable gate",e);return true;}}
 static void LibLootResult(object __0,GameObject __result){if(P==null||!InLevel()||!Host()||__result==null)return;try{P.RecordExternalLoot(LootName(__0),__result);}catch(Exception e){P.Error("REPOLib valuable accounting",e);}}
 static bool LibSpawnGuard(object __0,ref List<EnemyParent> __result){if(!Rules()||!P.HasCategory("enemy"))return true;try{if(P.AllowExternalGroup(Members(__0).ToArray(),out string reason))return true;__result=new List<EnemyParent>();P.Block("REPOLib spawn denied: "+reason);return false;}catch(Exception e){P.Error("REPOLib integration",e);return true;}}
 static void LibSpawnResult(List<EnemyParent> __result){if(!Rules()||!P.HasCategory("enemy")||__result==null)return;try{foreach(var p in __result)P.ReserveExternal(p);}catch(Exception e){P.Error("REPOLib reservation",e);}}
 /// <summary>
 /// Clears the per-level generation totals and allows the generation audit to run again.
 /// </summary>
 void ResetGeneration(){generatedLootDollars=0;destroyedLoot=destroyedOrbs=extractedLoot=extractedOrbs=0;valuedLoot.Clear();removedLoot.Clear();generationAuditDone=false;}
 void InstallExtendedGeneration(){Hook("PhysGrabObjectImpactDetector","DestroyObject",2,"BeforeTrackedRemoval","AfterTrackedRemoval",null);}
 /// <summary>
 /// Harmony finalizer: it lowers the native depth with a floor of zero and returns the exception
 /// unchanged, so the exception is still thrown.
 /// </summary>
 static Exception FinalLoot(Exception __exception){nativeLootDepth=Math.Max(0,nativeLootDepth-1);return __exception;}
 /// <summary>
 /// Each item is valued once by ID, using its original dollar value with negatives counted as zero.
 /// </summary>
 void RecordInitialLootValue(object item){if(valuedLoot.Add(ID(item)))generatedLootDollars+=Math.Max(0,ClampMoney(F(item,"dollarValueOriginal",0f)));}
 bool LootBudgetReached(){int cap=R("loot","*","max total value");return cap>=0&&generatedLootDollars>=cap;}
 /// <summary>
 /// During native generation with a minimum set and no fixed value, each item is raised so the
 /// shortfall is spread over the remaining slots, then the cap trims it. Example: min 10000, 4000
 /// generated, max 10, target 7 gives 3 remaining and needs 2000; itemMax 1500 lowers that to 1500;
 /// cap 5000 then limits it to 1000.
 /// </summary>
 double ApplyLootBudget(string name,double value,int fixedValue,int itemMax){int cap=R("loot","*","max total value"),min=R("loot","*","min total value");if(nativeLootDepth>0&&min>=0&&fixedValue<0){object director=S("ValuableDirector");int remaining=Math.Max(1,I(director,"totalMaxAmount",0)-I(director,"valuableTargetAmount",0));double needed=Math.Ceiling(Math.Max(0d,(double)min-generatedLootDollars)/remaining);if(itemMax>=0)needed=Math.Min(needed,itemMax);value=Math.Max(value,needed);}if(cap>=0)value=Math.Min(value,Math.Max(0d,(double)cap-generatedLootDollars));return value;}
 /// <summary>
 /// Roulette pick where non-positive weights are dropped; it returns null if none remain. Weights 1
 /// and 3 with pick 2.5 fall to 1.5, then −1.5, so the second item is chosen. The final return
 /// covers rounding.
 /// </summary>
 static TItem Weighted<TItem>(IEnumerable<TItem> source,Func<TItem,double> weight)where TItem:class{var items=source.Select(x=>new{Item=x,W=Math.Max(0,weight(x))}).Where(x=>x.W>0).ToArray();double total=items.Sum(x=>x.W);if(total<=0)return null;double pick=UnityEngine.Random.value*total;foreach(var x in items){pick-=x.W;if(pick<=0)return x.Item;}return items.Last().Item;}
 /// <summary>
 /// Checks the permanent, run and level tables for any non-negative entry; the category may appear
 /// anywhere in the key, not only at its start.
 /// </summary>
 bool AnyField(string cat,string field)=>new[]{permanent,run,level}.Any(d=>d.Any(k=>k.Value>=0&&k.Key.Contains(cat+"/")&&k.Key.EndsWith("/"+field,StringComparison.Ordinal)));
}}
