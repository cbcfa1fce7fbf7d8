/*
 * Draws the IMGUI pages of the plugin's settings menu for monsters, escape rewards and a live
 * dashboard, and tracks Photon room and host state. Each setting is addressed by a category, a
 * name and a field string. Field is the shared editor row: it reads the staged value through
 * EditValue and the live value through R or MutantSpecific, and passes every change to Stage. A
 * value of -1 defers to parent rules and -2 means game only. Labels, hints, seed values and units
 * come from the lookup helpers keyed on the field string. RefreshMenuSnapshot rebuilds at most
 * every 1.5 seconds the arrays and counts that EscapeMenu and Dashboard draw, while ObserveRoom
 * resets per-room state and HasHostAuthority calls it before deciding whether this client may act
 * as host.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace Torvora.Toolkit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
/// <summary>
/// Uses the name "*" for the shared global rules. The live pause toggle and the two shared orb caps
/// are drawn only in that shared view.
/// </summary>
void MonsterMenu() {
 // A null or empty selection falls back to "*", so the page opens on the global rules.
 string n=string.IsNullOrEmpty(selectedEnemy)?"*":selectedEnemy;
 bool shared=n=="*";
 Section(shared?"Global rules (all monsters)":n);
 Hint(shared?"Shared spawn caps count all monster types together. Respawn and reward defaults apply to individual monsters unless overridden.":"All settings below apply to this monster type. Global caps still take priority.");
 Section(shared?"Spawning | shared limits and defaults":"Spawning");
 if(shared)Hint("Maximum alive and total spawns are combined across all types.");
 EnemyFields(n);
 Section(shared?"Respawns | default rules":"Respawns");
 if(shared)Hint("Respawn limits apply per individual monster, not as a shared total.");
 RespawnFields(n);
 // The button flips paused directly instead of going through Stage, so the pause takes effect at
 // once and is not stored as a rule.
 if(shared){GUILayout.BeginVertical(cardStyle);GUILayout.Label("Live respawn control",fieldLabel);Hint("Pauses or resumes all respawns immediately. This is a global live action, not a saved per-monster rule.");if(GUILayout.Button(paused?"Resume all respawns":"Pause all respawns"))paused=!paused;GUILayout.EndVertical();}
 // Both caps are always keyed under "*", because they count drops from every monster type
 // together.
 if(shared){Section("Soul Orbs | shared limits");Hint("These two caps count drops from every monster type together.");Field("orb","*","max present",10000);Field("orb","*","max total",10000);}
 Section(shared?"Soul Orbs | default rewards":"Soul Orbs");
 if(shared)Hint("These reward rules apply per individual monster unless overridden.");
 OrbFields(n);
 if(!shared)Hint("To edit the shared orb caps or pause all respawns, select Global rules (all monsters) in the monster list.");
}
/// <summary>
/// The upper argument caps every typed, stepped or slider value for that field. An upper of 1 on a
/// switch field only bounds the seed.
/// </summary>
void EnemyFields(string n){Field("enemy",n,"allow",1);Field("enemy",n,"max active",500);Field("enemy",n,"max spawns",10000);
 // Minimum assigned is offered only for a specific monster, never for "*".
 if(Advanced){Field("enemy",n,"max assigned",500);if(n!="*")Field("enemy",n,"min assigned",100);Field("enemy",n,"spawn weight",1000);Field("enemy",n,"spawn chance percent",100);Field("enemy",n,"min level",10000);Field("enemy",n,"max level",10000);Field("enemy",n,"health",1000000);Field("enemy",n,"speed percent",500);Field("enemy",n,"damage percent",1000);}}
/// <summary>
/// Delays are capped at 86400 seconds, which is one day.
/// </summary>
void RespawnFields(string n){Field("enemy",n,"respawn",1);Field("enemy",n,"respawn seconds",86400);Field("enemy",n,"max respawns",10000);
 if(Advanced){Field("enemy",n,"respawn min seconds",86400);Field("enemy",n,"respawn max seconds",86400);Field("enemy",n,"respawn reduction percent per level",100);Field("enemy",n,"after extraction",1);}}
void OrbFields(string n){Field("orb",n,"allow",1);Field("orb",n,"max drops",10000);Field("orb",n,"base value",100000000);Field("orb",n,"reduction percent",100);
 if(Advanced){Field("orb",n,"chance percent",100);Field("orb",n,"value percent",10000);Field("orb",n,"max value",100000000);Field("orb",n,"scale percent per level",1000);Field("orb",n,"scale mode",2);}}
void LootFields(string n){Field("loot",n,"allow",1);Field("loot",n,"max count",10000);Field("loot",n,"fixed value",100000000);
 // "min count" is offered only for a named valuable. The physics and damage fields sit under their
 // own section inside the Advanced block.
 if(Advanced){if(n!="*")Field("loot",n,"min count",1000);Field("loot",n,"spawn weight",1000);Field("loot",n,"spawn chance percent",100);Field("loot",n,"min level",10000);Field("loot",n,"max level",10000);Field("loot",n,"min value",100000000);Field("loot",n,"max value",100000000);Field("loot",n,"value percent",10000);Field("loot",n,"scale percent per level",1000);Field("loot",n,"scale mode",2);Section("Physics and damage");Field("loot",n,"mass percent",1000);Field("loot",n,"durability percent",1000);Field("loot",n,"fragility percent",1000);Field("loot",n,"value loss percent",1000);Field("loot",n,"unbreakable",1);Hint("For matching client physics, install the same Toolkit version on every player. Explicit extraction and forced destruction are still allowed.");}}
/// <summary>
/// Maps a field key to its menu label. The category c only changes the wording for "allow" and
/// "replace excluded", and any key not listed returns unchanged from the default branch.
/// </summary>
string Friendly(string c,string f){switch(f){case "allow":return c=="orb"?"Drop Soul Orbs":c=="loot"?"Allow this valuable":"Allow monster spawning";case "max assigned":return "Maximum assigned to map";case "max active":return "Maximum alive at once";case "max spawns":return "Total spawns per map";case "spawn chance percent":return "Spawn chance";case "min level":return "First allowed level";case "max level":return "Last allowed level";case "min assigned":return "Minimum assigned target";case "min count":return "Minimum count target";case "spawn weight":return "Relative spawn weight";case "count percent":return "Monster group count multiplier";case "count growth percent":return "Group count increase per level";case "min total value":return "Minimum total loot target";case "max total value":return "Maximum generated loot value";case "health":return "Health on spawn";case "damage percent":return "Damage dealt to players";
 case "mass percent":return "Weight multiplier";case "durability percent":return "Durability multiplier";case "fragility percent":return "Fragility multiplier";case "value loss percent":return "Value lost from impacts";case "unbreakable":return "Protect from impact breakage";case "fixed penalty":return "Fixed money penalty per head";case "max penalty percent":return "Maximum total penalty";case "penalty growth percent":return "Penalty increase per level";case "speed percent":return "Movement speed";
 case "replace excluded":return "Replace excluded "+(c=="loot"?"valuables":"monsters");case "respawn":return "Allow respawns";case "respawn seconds":return "Respawn delay";case "respawn min seconds":return "Random delay minimum";case "respawn max seconds":return "Random delay maximum";case "respawn reduction percent per level":return "Shorter delay per level";case "max respawns":return "Respawns per individual monster";case "after extraction":return "Wait for first extraction";case "max present":return "Maximum orbs on map at once";case "max total":return "Total orb drops per map";case "chance percent":return "Orb drop chance";case "max drops":return "Drops per individual monster";case "base value":return "First orb value";case "value percent":return "Value multiplier";case "max value":return "Maximum value";case "reduction percent":return "Value lost on each later drop";case "scale percent per level":return "Value increase per level";case "scale mode":return "Value growth method";case "max count":return "Maximum valuables per map";case "fixed value":return "Fixed spawn value";case "min value":return "Minimum spawn value";case "truck orbs":return "Accept Soul Orbs in truck";case "max truck orbs":return "Maximum truck orbs";case "bonus percent":return "Truck orb value multiplier";case "max bonus":return "Maximum truck bonus";case "head mode":return "Head recovery rule";case "penalty percent":return "Penalty per missing head";
 default:return f;}}
/// <summary>
/// Returns an empty string when a field has no hint; Field checks for that and then draws no hint.
/// </summary>
string Explain(string c,string f){switch(f){case "allow":return c=="orb"?"Turn this reward off without disabling the monster.":"Off prevents future spawns; existing objects are not removed.";
 case "max active":return "How many may be alive at the same time.";
 case "max spawns":return "Counts initial spawns and respawns together; resets on the next map.";
 case "max assigned":return "Limits instances selected during level generation.";
 case "max drops":return "Successful drops only. Each monster keeps its counter when it respawns.";
 case "max present":return "New drops stop while the map is full of orbs.";
 case "max total":return "Lifetime drop limit for this map, even if orbs are extracted.";
 case "reduction percent":return "Each new orb loses this percentage of the previous orb value.";
 case "respawn seconds":return "Time after the monster disappears before it may return.";
 case "respawn max seconds":return "Random delay is used when both minimum and maximum are set.";
 case "max respawns":return "Number of returns after the first spawn.";
 case "max count":return "Only affects future generation; strict limits can make quotas impossible.";
 case "penalty percent":return "Each missing recoverable head costs this share of this level's income.";
 case "head mode":return "Choose normal play, a money penalty or mandatory recovery.";
 case "truck orbs":return "After the last extraction, bring orbs to the truck for bonus money.";
 case "scale mode":return "Linear adds the same amount; compound grows on the previous value.";
 case "value percent":return "100% keeps the base value unchanged.";
 case "bonus percent":return "100% awards the current value of recovered orbs.";
 case "speed percent":return "100% keeps normal movement speed for supported enemies.";
 case "spawn weight":return "100 is normal relative weight, 0 excludes this type from weighted selection.";
 case "min assigned":case "min count":return "Best effort during generation; hard caps and available native slots take priority.";
 case "max total value":return "Caps initial regular loot value; existing loot is not changed.";
 case "min total value":return "Raises flexible values during native generation to work toward this target.";
 case "replace excluded":return "Try an allowed alternative when generation rejects an object.";
 case "health":return "Applied on a future spawn, not necessarily to living enemies.";default:return "";}}
/// <summary>
/// These fields are drawn as On/Off buttons, and ValueText treats any nonzero value as On.
/// </summary>
bool IsSwitch(string f)=>f=="allow"||f=="respawn"||f=="after extraction"||f=="replace excluded"||f=="truck orbs"||f=="unbreakable";
/// <summary>
/// Gives the first value when "Set custom value" is pressed. A known live value is reused, clamped
/// to upper: effective 700 with upper 500 gives 500. Otherwise a per-field default is used: "max
/// active" with effective -1 gives 3.
/// </summary>
int Seed(string f,int upper,int effective)=>effective>=0?Math.Min(upper,effective):(f=="max active"||f=="max assigned"?3:f=="max spawns"||f=="max respawns"||f=="max present"||f=="max drops"||f=="max truck orbs"?5:f=="max total"?20:f=="max count"?30:f=="respawn seconds"||f=="respawn min seconds"?120:f=="respawn max seconds"?240:(f=="penalty percent"||f=="reduction percent")?20:(f=="mass percent"||f=="spawn weight"||f=="chance percent"||f=="damage percent"||f=="max penalty percent"||f=="fragility percent"||f=="spawn chance percent"||f=="speed percent"||f=="value percent"||f=="bonus percent"||f=="count percent"||f=="durability percent"||f=="value loss percent")?100:f=="base value"||f=="fixed value"||f=="min value"||f=="max value"||f=="max bonus"?10000:f=="health"?100:f=="scale percent per level"?10:f=="max level"?20:f=="min level"?1:1);
/// <summary>
/// "percent" is tested before "seconds", so any key containing "percent" shows "%". For example,
/// "respawn min seconds" gives "s" and "max bonus" gives "$".
/// </summary>
string Unit(string f)=>f.Contains("percent")?"%":f.Contains("seconds")?"s":f=="base value"||f=="fixed value"||f=="min value"||f=="max value"||f=="max bonus"||f=="fixed penalty"||f=="min total value"||f=="max total value"?"$":"";
/// <summary>
/// Any negative value, whether -1 or -2, reads "Game default". In the mode fields, values other
/// than 0 and 1 fall to the last label. Other numbers are formatted with group separators plus the
/// unit, e.g. 12500 for "base value" shows "12,500$" under an English culture.
/// </summary>
string ValueText(string f,int v){if(v<0)return "Game default";if(IsSwitch(f))return v!=0?"On":"Off";if(f=="head mode")return v==1?"Money penalty":v==0?"Normal game":"Required recovery";if(f=="scale mode")return v==1?"Linear":v==0?"Off":"Compound";return v.ToString("N0")+Unit(f);}
void Field(string cat,string name,string f,int upper=100000000){
 // key identifies the stored setting, draft keys the edit buffer for the text box, and v is the
 // value currently being edited.
 string key=Key(cat,name,f);string draft=DraftKey(key);int v=EditValue(key);
 // Enemy names with MutantPrefix take their live value from MutantSpecific; all others go through
 // R.
 int effective=name.StartsWith(MutantPrefix,StringComparison.Ordinal)&&cat=="enemy"?MutantSpecific(cat,name,f):R(cat,name,f);
 // def matches only -1, but unknown covers every negative value. So "Game only" (-2) also gets the
 // "Set custom value" button.
 bool def=v==-1; bool unknown=v<0; bool sw=IsSwitch(f),choice=f=="head mode"||f=="scale mode";
 GUILayout.BeginVertical(cardStyle);
 // The live value column is drawn only in Advanced mode.
 GUILayout.BeginHorizontal();GUILayout.Label(Friendly(cat,f),fieldLabel);GUILayout.FlexibleSpace();if(Advanced)GUILayout.Label("Live: "+ValueText(f,effective),subtitle,GUILayout.Width(160));GUILayout.EndHorizontal();
 string explanation=Explain(cat,f);if(explanation!=""){Hint(explanation);}
 GUILayout.BeginHorizontal();
 // At global scope on "*" there is no parent to inherit from, so the reset button is labelled
 // "Game default".
 string defaultText=scope==0&&name=="*"?"Game default":"Use parent rules";
 if(Choice(defaultText,def,GUILayout.Width(154),GUILayout.Height(34)))Stage(key,-1);
 // The "Game only" button stays visible outside Advanced while it is selected, so the current
 // choice is still shown.
 if(Advanced||v==-2){if(Choice("Game only",v==-2,GUILayout.Width(103),GUILayout.Height(34)))Stage(key,-2);}
 if(sw){if(Choice("On",v==1,GUILayout.Width(68),GUILayout.Height(34)))Stage(key,1);if(Choice("Off",v==0,GUILayout.Width(68),GUILayout.Height(34)))Stage(key,0);}
 else if(choice){string[] options=f=="head mode"?new[]{"Normal","Penalty","Required"}:new[]{"Off","Linear","Compound"};
  // The option index is the stored value, so head mode stores 0 Normal, 1 Penalty and 2 Required,
  // matching ValueText.
  for(int i=0;i<options.Length;i++)if(Choice(options[i],v==i,GUILayout.Height(34)))Stage(key,i);}
 else if(unknown){if(GUILayout.Button("Set custom value",GUILayout.Height(34)))Stage(key,Seed(f,upper,effective));}
 else{string u=Unit(f);int step=u=="$"?500:u=="%"?5:u=="s"?10:1;
  // Clamped at 0 so the minus button can never reach a negative value, which would switch the
  // field to default. For example, 3% minus 5 gives 0.
  if(GUILayout.Button("−",tinyButton,GUILayout.Width(34),GUILayout.Height(34)))Stage(key,Math.Max(0,v-step));
  // inputText keeps the raw text per draft key, so partly typed input survives between frames.
  // Without a buffer the box shows v.
  string text=inputText.TryGetValue(draft,out var t)?t:v.ToString();string edited=GUILayout.TextField(text,GUILayout.Width(95),GUILayout.Height(34));
  // Only digits are kept, at most nine, so int.TryParse cannot overflow: "12a34" becomes "1234".
  // Values above upper are stored as upper and the box text is rewritten. Text that fails to
  // parse, such as an empty box, leaves drafts unchanged.
  if(edited!=text){string digits=new string(edited.Where(c=>c>='0'&&c<='9').Take(9).ToArray());inputText[draft]=digits;if(int.TryParse(digits,out int entered)){drafts[draft]=Math.Min(upper,entered);if(entered>upper)inputText[draft]=upper.ToString();}}
  // The addition is done in long so v plus step cannot overflow int before the clamp to upper.
  if(GUILayout.Button("+",tinyButton,GUILayout.Width(34),GUILayout.Height(34)))Stage(key,(int)Math.Min(upper,(long)v+step));
  if(u!="")GUILayout.Label(u,GUILayout.Width(25));
  // A slider is added only for percent fields with upper up to 1000 on screens at least 1100
  // pixels wide. Stage is called only when the slider moves by half a unit or more, so an
  // untouched float slider does not restage the same value every frame.
  if(upper<=1000&&u=="%"&&Screen.width>=1100){float slider=GUILayout.HorizontalSlider(Math.Min(upper,v),0,upper,GUILayout.MinWidth(45));if(Mathf.Abs(slider-v)>=.5f)Stage(key,Mathf.Clamp(Mathf.RoundToInt(slider),0,upper));}
 }GUILayout.FlexibleSpace();GUILayout.EndHorizontal();
 // When the field defers to defaults, the applied value is shown, except on the global "*" row at
 // scope 0.
 if(unknown&&(scope!=0||name!="*")){Hint("Currently applied: "+ValueText(f,effective));}
 GUILayout.EndVertical();
}
/// <summary>
/// Returns early until uiSnapshotAt has passed; setting uiSnapshotAt to 0 forces a rebuild on the
/// next call. Tab 5 lists profile files, tabs 3 and 4 gather heads, and tab 4 also builds the
/// monster lines. Any exception is logged and the previous snapshot is kept.
/// </summary>
void RefreshMenuSnapshot(){if(Time.unscaledTime<uiSnapshotAt)return;uiSnapshotAt=Time.unscaledTime+1.5f;try{
 // Profile files are sorted by path so the list order stays stable between refreshes.
 if(tab==5)profileFiles=Directory.GetFiles(root,"profile_*.json").OrderBy(x=>x).ToArray();
 if(tab==3||tab==4){
  // Outside a level, all snapshots are emptied before returning, so neither page shows stale data
  // from a previous level.
  if(!InLevel()){headSnapshot=new object[0];snapshotHeads=0;snapshotBonus=0;dashboardLines=new string[0];snapshotSummary="No active level";return;}
  headSnapshot=MissingHeads().ToArray();snapshotHeads=headSnapshot.Length;snapshotBonus=BonusDollars();
  if(tab==4){object[] all=Parents().ToArray();
   snapshotSummary=all.Count(Active)+" active monsters   |   "+totalSpawns+" total spawns   |   "+PresentOrbs()+" orbs on map";
   // One line per monster, with the variant shown only when it is set. The timer reads
   // DespawnedTimer and falls back to 0.
   dashboardLines=all.Select(p=>{Life i=State(p);return i.Name+(i.Variant==""?"":" / "+i.Variant)+"   |   "+(Active(p)?"Alive":"Inactive")+"   |   Spawns "+i.Spawns+"   |   Drops "+i.Drops+"   |   Timer "+F(p,"DespawnedTimer",0f).ToString("0.0")+" s";}).ToArray();}
 }
}catch(Exception ex){Error("Menu snapshot",ex);}}
/// <summary>
/// Truck orb rewards are edited first, then head recovery rules, then the missing-head list from
/// the latest snapshot.
/// </summary>
void EscapeMenu(){DrawEconomyMenuSummary();Section("Extra rewards during escape");Field("escape","*","truck orbs",1);
 if(Advanced){Field("escape","*","max truck orbs",1000);Field("escape","*","bonus percent",1000);Field("escape","*","max bonus",100000000);}
 Hint("Rewards settle on successful departure, at native $1,000 precision. The opening balance is protected.");Section("Recover your crew");Field("escape","*","head mode",2);
 Field("escape","*","penalty percent",100);
 if(Advanced){Field("escape","*","fixed penalty",100000000);Field("escape","*","max penalty percent",100);Field("escape","*","penalty growth percent",100);Hint("Fixed penalty overrides percentage if set. Maximum total penalty and opening balance protection still apply.");}
 // The example uses the staged share, or the live rule when nothing is staged, with a negative
 // rule clamped to 0.
 int exampleShare=EditValue(Key("escape","*","penalty percent"));if(exampleShare<0)exampleShare=Math.Max(0,R("escape","*","penalty percent"));
 // Worked example: at 20%, the page shows 100000 - 1000*20 = $80,000.
 Hint("Example: $100,000 earned, one missing head at "+exampleShare+"% = $"+(100000L-1000L*exampleShare).ToString("N0")+". Penalties add up to at most 100%.");Section("Missing heads");Hint("Lost or destroyed heads without an existing object are excluded. Exempt inaccessible heads manually.");
 // Only heads whose object still exists get a button. Marking a head adds its ID to exemptHeads
 // and resets uiSnapshotAt so the list is rebuilt on the next refresh.
 foreach(object h in headSnapshot.Where(Exists)){string player=Get(Get(h,"playerAvatar"),"playerName")as string??"Unknown player";if(GUILayout.Button("Mark "+player+" as unreachable")){exemptHeads.Add(ID(h));uiSnapshotAt=0;}}
 if(headSnapshot.Length==0)Hint("No missing recoverable heads detected.");
 if(GUILayout.Button("Export head recovery diagnostics"))TryAction("Head recovery diagnostics",ExportHeadDiagnostics);
 if(GUILayout.Button("Clear head exemptions")){exemptHeads.Clear();uiSnapshotAt=0;}
 // These controls appear only while departure is blocked. Force departure is offered only when
 // there is no pending settlement plan, and forceDeparture is set before RetryDeparture runs.
 if(HasBlockedDeparture()){Hint(departurePlan==null?"Departure waiting for recoverable heads or host override.":"Settlement pending; inspect Diagnostics before retrying.");if(GUILayout.Button("Retry departure"))TryAction("Retry departure",RetryDeparture);if(departurePlan==null&&GUILayout.Button("Force departure (host override)")){forceDeparture=true;TryAction("Force departure",RetryDeparture);}}
}
/// <summary>
/// Draws the snapshot fields and running counters, so the monster lines can lag the game by up to
/// 1.5 seconds.
/// </summary>
void Dashboard(){DrawEconomyMenuSummary();Section("Current map");GUILayout.Label(snapshotSummary,heading);GUILayout.Label("Orbs dropped: "+totalDrops+"   |   Valuables generated: "+totalLoot+"   |   Initial loot value: $"+generatedLootDollars.ToString("N0"));GUILayout.Label("Native removal audit: "+extractedLoot+" loot extracted / "+destroyedLoot+" destroyed | "+extractedOrbs+" orbs extracted / "+destroyedOrbs+" destroyed");Section("Monsters");foreach(string line in dashboardLines)GUILayout.Label(line);if(dashboardLines.Length==0)Hint("No monster instances detected yet.");
 // Advanced mode adds per-type counts sorted by key. Variant counts are listed only when
 // mutantAdapter is set, and they are already part of the base totals.
 if(Advanced){Section("Spawns by type");foreach(var item in spawnCounts.OrderBy(x=>x.Key))GUILayout.Label(item.Key+": "+item.Value);if(mutantAdapter){Section("Variant spawns (included in base totals)");foreach(var item in mutantSpawns.OrderBy(x=>x.Key))GUILayout.Label(item.Key+": "+item.Value);}Section("Valuables by type");foreach(var item in lootCounts.OrderBy(x=>x.Key))GUILayout.Label(item.Key+": "+item.Value);}
 // openingCurrencyK and earnedK are in thousands and are multiplied by 1000 for display. A
 // negative opening balance is shown as $0.
 Section("Departure");Hint(NetworkSummary());GUILayout.Label("Opening balance: $"+(Math.Max(0,openingCurrencyK)*1000L).ToString("N0")+"  |  Ledger: "+(ledgerValid?"valid":"needs review"));GUILayout.Label("Tracked level income: $"+(earnedK*1000L).ToString("N0"));GUILayout.Label("Estimated truck bonus: $"+snapshotBonus.ToString("N0")+"   |   Missing heads: "+snapshotHeads);Hint("Live information refreshes every 1.5 seconds while this page is open.");
}
void ObserveRoom(){
 Room current=PhotonNetwork.InRoom?PhotonNetwork.CurrentRoom:null;
 // Entering, changing or leaving a room clears the remote rules, the acknowledgements and the
 // migration flag, so nothing carries over between rooms.
 if(current!=authorityRoom){ClearEconomyDisplayRoom();authorityRoom=current;initialMaster=current==null?0:current.MasterClientId;migrated=false;remoteMaster=remoteLevel=0;remoteRules.Clear();remoteReceivedAt=-1000f;previousWire="";networkAt=0;clientNotice=false;ackAt=0;acknowledgedClients.Clear();}
 // The master client ID may be 0 when the room is first seen, so it is filled in on a later call.
 if(current!=null&&initialMaster==0)initialMaster=current.MasterClientId;
 // Once the master differs from the first one recorded, migrated latches true until the room
 // changes. Rules are cleared, the QA run is cancelled and the menu is closed once.
 if(current!=null&&initialMaster!=0&&current.MasterClientId!=initialMaster&&!migrated){migrated=true;ClearEconomyDisplayRoom();remoteRules.Clear();remoteReceivedAt=-1000f;qaCancel=true;Close();Log("Host migration: Toolkit suspended for this room; create a new lobby to activate rules again.");}
}
/// <summary>
/// Inside a room, authority needs this client to be master, no migration, and Check to pass;
/// outside a room only Check decides. Any exception counts as no authority.
/// </summary>
bool HasHostAuthority(){try{ObserveRoom();return authorityRoom!=null?PhotonNetwork.IsMasterClient&&!migrated&&Check(ref hostCheck,"IsMasterClientOrSingleplayer"):Check(ref hostCheck,"IsMasterClientOrSingleplayer");}catch{return false;}}
/// <summary>
/// The networkStarted flag prevents subscribing ReceiveRules twice.
/// </summary>
void StartNetwork(){if(networkStarted||PhotonNetwork.NetworkingClient==null)return;PhotonNetwork.NetworkingClient.EventReceived+=ReceiveRules;networkStarted=true;}
/// <summary>
/// RestorePhysics runs even when the network was never started.
/// </summary>
void StopNetwork(){if(networkStarted){if(PhotonNetwork.NetworkingClient!=null)PhotonNetwork.NetworkingClient.EventReceived-=ReceiveRules;networkStarted=false;}RestorePhysics();}
    }
}
