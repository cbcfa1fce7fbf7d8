/*
 * Shares the host's loot and enemy rules with Photon clients and applies them to enemy damage,
 * valuable physics and valuable break loss. On the host, NetworkTick turns SharedRules into a JSON
 * snapshot every two seconds and raises it as a reliable event to the other players. On clients,
 * ReceiveRules checks that snapshot, stores it in remoteRules and sends an acknowledgement back to
 * the initial master. SharedRule reads local rules on the host and the stored snapshot on clients,
 * and RefreshPhysics and ScaleDamage use it; Harmony hooks route damage and break calls here. A
 * host-started audit collects client observations and writes a comparison report.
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
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Torvora.Toolkit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the flat snapshot for the loot and enemy shared fields. Names come from the known
        /// name lists plus any name found in rule keys. A field is sent only if some rule key ends
        /// with it. The wildcard entry is sent when it is non-negative. A named entry is sent only
        /// when its resolved value differs from the wildcard, because the receiver falls back to
        /// the "*" key. For example, with wildcard 150, a name resolving to 150 is left out and a
        /// name resolving to 80 is sent.
        /// </summary>
        Dictionary<string, int> SharedRules()
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            if (!modEnabled.Value || !InLevel()) return result;
            (string cat, string[] fields)[] sets = {
                ("loot", SharedLootFields), ("enemy", SharedEnemyFields)
            };
            foreach ((string cat, string[] fields) in sets)
            {
                HashSet<string> names = (cat == "loot" ? lootNames : enemyNames).Concat(new[] { "*" }).ToHashSet();
                foreach (Dictionary<string, int> d in new[] { permanent, run, level })
                    foreach (string k in d.Keys)
                    {
                        string[] parts = k.Split('/');
                        // Keys have three parts (category/name/field) or four parts with one
                        // leading segment that is skipped. For example, a four-part key gives
                        // offset 1, so parts[1] is the category and parts[2] is the name. Keys of
                        // any other length fail the length test.
                        int offset = parts.Length == 4 ? 1 : 0;
                        if (parts.Length - offset == 3 && parts[offset] == cat) names.Add(parts[offset + 1]);
                    }
                foreach (string field in fields)
                    if (new[] { permanent, run, level }.Any(d => d.Any(k => k.Key.Contains(cat + "/") && k.Key.EndsWith("/" + field, StringComparison.Ordinal))))
                    {
                        int wildcard = R(cat, "*", field);
                        if (wildcard >= 0) result[Key(cat, "*", field)] = wildcard;
                        foreach (string name in names.Where(x => x != "*"))
                        {
                            int value = R(cat, name, field);
                            // A name that resolves to the same value as the wildcard, including -1
                            // against an unset wildcard, is left out of the snapshot.
                            if (value != wildcard) result[Key(cat, name, field)] = value;
                        }
                    }
            }
            return result;
        }

        /// <summary>
        /// Runs the network housekeeping and the audit check on every call. The snapshot broadcast
        /// and the physics refresh run at most once every two seconds of unscaled time. Any
        /// exception is logged under "Multiplayer snapshot" and not rethrown.
        /// </summary>
        void NetworkTick()
        {
            try
            {
                StartNetwork();
                ObserveRoom();
                AuditTick();
                bool host = Host();
                // The clientNotice flag keeps this log to a single message when a non-host presses
                // the menu hotkey.
                if (!host && Input.GetKeyDown(hotkey.Value) && !clientNotice)
                {
                    clientNotice = true; Log("Menu unavailable: only the current original host may control Torvora's Toolkit.");
                }
                if (Time.unscaledTime < networkAt) return;
                networkAt = Time.unscaledTime + 2f;
                if (host) EconomyDisplayTick();
                if (host)
                {
                    // Rediscovery is throttled separately, to once every 15 seconds, and runs only
                    // when some shared rule exists.
                    if (InLevel() && HasSharedRules() && Time.unscaledTime >= sharedDiscoverAt)
                    {
                        sharedDiscoverAt = Time.unscaledTime + 15f;
                        Discover();
                    }
                    // Broadcasts only while a room is tracked, the host has not migrated, and this
                    // player is still Photon's master client. The snapshot goes to all other
                    // players.
                    if (authorityRoom != null && !migrated && PhotonNetwork.IsMasterClient)
                    {
                        string wireText = JsonConvert.SerializeObject(new WireRules { Level = InLevel() ? levelNumber : 0, Rules = SharedRules() });
                        // The 24000-character limit is the same one ReceiveRules uses to reject a
                        // body, so an oversized snapshot is blocked here instead of being silently
                        // dropped by clients.
                        if (wireText.Length > 24000)
                            Block("Client rule snapshot exceeds safe size; reduce custom physics rules.");
                        else
                        {
                            PhotonNetwork.RaiseEvent(RulesEvent, new object[] { WireMagic, wireText }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                            previousWire = wireText;
                        }
                    }
                }
                // The host sends every two seconds, so the eight-second limit lets a client miss a
                // few sends before it drops its stale rules. It also drops them when there is no
                // room or after migration.
                if (!host && (authorityRoom == null || migrated || Time.unscaledTime - remoteReceivedAt > 8f))
                {
                    remoteRules.Clear(); remoteLevel = 0;
                }
                // Runs on both host and clients, so valuable physics follow whichever rule source
                // applies to this side.
                RefreshPhysics();
            }
            catch (Exception ex) { Error("Multiplayer snapshot", ex); }
        }

        /// <summary>
        /// Returns true when any permanent, run or level key ends with "/" plus a shared loot or
        /// enemy field name, whatever its value.
        /// </summary>
        bool HasSharedRules() => new[] { permanent, run, level }.Any(d => d.Keys.Any(k => SharedLootFields.Concat(SharedEnemyFields).Any(f => k.EndsWith("/" + f, StringComparison.Ordinal))));

        string NetworkSummary()
        {
            if (authorityRoom == null) return "Offline / not in a Photon room";
            if (migrated) return "Host changed: Toolkit suspended for this room";
            // Counts active players other than the master. A client counts as acknowledged if it
            // sent an acknowledgement within the last 12 seconds; clients send one at most every
            // five seconds.
            int clients = authorityRoom.Players.Values.Count(x => x.ActorNumber != authorityRoom.MasterClientId && !x.IsInactive);
            int acknowledged = authorityRoom.Players.Values.Count(x => x.ActorNumber != authorityRoom.MasterClientId && !x.IsInactive && acknowledgedClients.TryGetValue(x.ActorNumber, out float seen) && Time.unscaledTime - seen < 12f);
            return "Master " + authorityRoom.MasterClientId + " | Toolkit clients acknowledged: " + acknowledged + " / " + clients + " (native rules may work without clients; physics requires matching clients)";
        }

        void ReceiveRules(EventData ev)
        {
            // One event code carries several message kinds, picked by the first string. The
            // payload must be exactly [magic, body] with both strings and the body within 24000
            // characters; anything else is ignored before any parsing.
            if (ev.Code != RulesEvent || !(ev.CustomData is object[] data) || data.Length != 2 || !(data[0] is string magic) || !(data[1] is string body) || body.Length > 24000) return;
            try
            {
                ObserveRoom();
                if (magic == EconomyDisplayMagic) { ReceiveEconomyDisplay(ev, body); return; }
                // The host records an acknowledgement only from a room member other than the
                // initial master, and only when the body equals this Version. So a client running
                // another version never counts as acknowledged.
                if (magic == WireAck) { if (Host() && authorityRoom != null && ev.Sender != initialMaster && authorityRoom.Players.ContainsKey(ev.Sender) && body == Version) acknowledgedClients[ev.Sender] = Time.unscaledTime; return; }
                if (magic == AuditRequestMagic || magic == AuditReplyMagic) { ReceiveAudit(ev, magic, body); return; }
                // A snapshot is accepted only if its sender is both the current master and the
                // initial master. It is ignored on the master itself and after migration.
                if (magic != WireMagic || authorityRoom == null || migrated || PhotonNetwork.IsMasterClient || ev.Sender != authorityRoom.MasterClientId || ev.Sender != initialMaster) return;
                WireRules wire = JsonConvert.DeserializeObject<WireRules>(body);
                if (wire == null || wire.Rules == null || wire.Rules.Count > 2000 || wire.Level < 0) return;
                Dictionary<string, int> accepted = new Dictionary<string, int>();
                foreach (var pair in wire.Rules)
                {
                    string[] parts = pair.Key.Split('/');
                    // Each entry must have exactly three parts (the four-part form is not
                    // accepted), a name of at most 256 characters, and a value from -1 to 1000.
                    // Entries that break these limits are skipped one by one.
                    if (parts.Length != 3 || parts[1].Length > 256 || pair.Value < -1 || pair.Value > 1000) continue;
                    if (parts[0] == "loot" && SharedLootFields.Contains(parts[2]) || parts[0] == "enemy" && SharedEnemyFields.Contains(parts[2])) accepted[pair.Key] = pair.Value;
                }
                // The whole dictionary is replaced, so rules the host stops sending disappear on
                // the next snapshot.
                remoteRules = accepted;
                remoteLevel = wire.Level;
                remoteMaster = ev.Sender;
                remoteReceivedAt = Time.unscaledTime;
                // Acknowledgements go only to the initial master and are throttled to one every
                // five seconds, however often snapshots arrive.
                if (Time.unscaledTime >= ackAt)
                {
                    ackAt = Time.unscaledTime + 5f;
                    PhotonNetwork.RaiseEvent(RulesEvent, new object[] { WireAck, Version }, new RaiseEventOptions { TargetActors = new[] { initialMaster } }, SendOptions.SendReliable);
                }
            }
            catch (Exception ex) { Error("Remote rules", ex); }
        }

        /// <summary>
        /// Resolves one rule value, with -1 meaning no rule. The host reads its own rules. A client
        /// uses the snapshot only when it is fresh and comes from the current master, and only when
        /// its level matches: levelsCompleted + 1, at least 1, so 2 completed levels means level 3.
        /// The host sends level 0 outside a level, which never matches. An exact name entry comes
        /// before the "*" entry.
        /// </summary>
        int SharedRule(string category, string name, string field)
        {
            if (Host())
            {
                if (!Rules()) return -1;
                return R(category, name, field);
            }
            if (authorityRoom == null || migrated || !InLevel() || remoteLevel != Math.Max(1, I(S("RunManager"), "levelsCompleted", 0) + 1) || remoteMaster != authorityRoom.MasterClientId || Time.unscaledTime - remoteReceivedAt > 8f) return -1;
            int exact;
            if (remoteRules.TryGetValue(Key(category, name, field), out exact)) return exact;
            int wildcard;
            return remoteRules.TryGetValue(Key(category, "*", field), out wildcard) ? wildcard : -1;
        }

        /// <summary>
        /// DamageEnd is passed as a Harmony finalizer for both HurtOther and HurtOtherRPC. It runs
        /// even when the original method throws, so each increment of damageDepth is matched by a
        /// decrement.
        /// </summary>
        void InstallMultiplayerAndEconomy()
        {
            Hook("RunManager", "ChangeLevel", 3, nameof(BeforeChangeLevel));
            Hook("PlayerHealth", "HurtOther", 5, nameof(OutgoingDamage), null, nameof(DamageEnd));
            Hook("PlayerHealth", "HurtOtherRPC", 6, nameof(DamageRpcStart), null, nameof(DamageEnd));
            Hook("PlayerHealth", "Hurt", 4, nameof(LocalDamage));
            Hook("PhysGrabObjectImpactDetector", "Break", 4, nameof(ValuableBreak));
        }

        /// <summary>
        /// The Harmony argument names __0 and __3 are the first and fourth arguments. Outgoing
        /// damage is scaled here and damageDepth is raised, so a Hurt call nested inside is not
        /// scaled a second time.
        /// </summary>
        static void OutgoingDamage(ref int __0, int __3) { damageDepth++; if (P != null) P.ScaleDamage(ref __0, __3); }
        static void DamageRpcStart() { damageDepth++; }
        /// <summary>
        /// Returning the captured exception unchanged lets it propagate. The Math.Max keeps the
        /// depth from going negative.
        /// </summary>
        static Exception DamageEnd(Exception __exception) { damageDepth = Math.Max(0, damageDepth - 1); return __exception; }
        /// <summary>
        /// Only damage that is not nested inside HurtOther or HurtOtherRPC is scaled here. Its
        /// enemy index is the third argument.
        /// </summary>
        static void LocalDamage(ref int __0, int __2) { if (P != null && damageDepth == 0) P.ScaleDamage(ref __0, __2); }
        /// <summary>
        /// Scales damage by the enemy's "damage percent" rule, capped at 1000. For example, damage
        /// 30 at 150 percent gives ClampMoney(45.0). Mutant enemies, those with a non-empty
        /// MutantKey, keep their damage. Clients skip this while they hold no remote rules.
        /// </summary>
        void ScaleDamage(ref int damage, int enemyIndex)
        {
            if (damage <= 0 || enemyIndex < 0 || !InLevel()) return;
            if (Host() ? !Rules() || !AnyField("enemy", "damage percent") : remoteRules.Count == 0) return;
            try
            {
                object enemyParent = Get(Call(T("SemiFunc"), "EnemyGetFromIndex", enemyIndex), "EnemyParent");
                if (!Exists(enemyParent) || MutantKey(enemyParent) != "") return;
                int percent = SharedRule("enemy", EnemyName(enemyParent), "damage percent");
                if (percent >= 0) damage = ClampMoney(damage * Math.Min(1000, percent) / 100.0);
            }
            catch (Exception ex) { Error("Enemy damage", ex); }
        }

        void RestorePhysics()
        {
            // Passing -1 for every rule makes ApplyPhysical write back the saved originals for any
            // property it changed. A failure on one object does not stop the others.
            foreach (PhysicalOriginal o in physical.Values.ToArray()) { try { ApplyPhysical(o, -1, -1, -1, -1); } catch { } }
            physical.Clear();
        }

        void RefreshPhysics()
        {
            if (!InLevel() || migrated) { RestorePhysics(); return; }
            // The host checks qaOverrides as well, so QA overrides alone keep physics active.
            // Restore happens when no shared loot field has a rule of 0 or more on the host, or
            // when a client holds no remote rules.
            if (Host() ? !(Rules() && new[] { permanent, run, level, qaOverrides }.Where(d => d != null).Any(d => d.Any(k => SharedLootFields.Any(f => k.Key.EndsWith("/" + f, StringComparison.Ordinal)) && k.Value >= 0))) : remoteRules.Count == 0) { RestorePhysics(); return; }
            // Entries whose valuable no longer exists are removed before the scan.
            foreach (int id in physical.Where(k => !Exists(k.Value.Value)).Select(k => k.Key).ToArray()) physical.Remove(id);
            foreach (object v in Find("ValuableObject").Where(x => !IsOrb(x)))
            {
                try
                {
                    // unbreak is always -1 here; the unbreakable rule takes effect in
                    // ValuableBreak instead.
                    string name = LootName(v); int mass = SharedRule("loot", name, "mass percent"); int dur = SharedRule("loot", name, "durability percent"); int frag = SharedRule("loot", name, "fragility percent"); int unbreak = -1;
                    int id = ID(v);
                    // The original values are captured the first time any rule applies, before
                    // anything is changed, so restoring later uses the real native values.
                    if (!physical.TryGetValue(id, out PhysicalOriginal o))
                    {
                        if (mass < 0 && dur < 0 && frag < 0 && unbreak < 0) continue;
                        Rigidbody rb = Get(v, "rb") as Rigidbody; object grab = Get(v, "physGrabObject"); object impact = Get(v, "impactDetector");
                        if (rb == null || !Exists(grab) || !Exists(impact) || !Exists(Get(impact, "physGrabObject"))) continue;
                        o = new PhysicalOriginal { Value = v, Body = rb, Grab = grab, Impact = impact, Mass = rb.mass, GrabMass = F(grab, "massOriginal", rb.mass), Durability = F(impact, "durability", 0), Fragility = F(impact, "fragility", 0), Indestructible = B(impact, "isIndestructible") };
                        physical[id] = o;
                    }
                    ApplyPhysical(o, mass, dur, frag, unbreak);
                    // Once all four rules are unset, ApplyPhysical has just restored the
                    // originals, so the entry is forgotten.
                    if (mass < 0 && dur < 0 && frag < 0 && unbreak < 0) physical.Remove(id);
                }
                catch (Exception ex) { Error("Valuable physics", ex); }
            }
        }

        /// <summary>
        /// Each property is written when its rule is set, and written once more, back to the
        /// original, on the first call after its rule is cleared. Mass example: GrabMass 4 at 150
        /// percent gives 6, with the percent clamped to 1..1000 and the result to at least .01. The
        /// Rigidbody mass is reassigned only when the percent differs from the last call.
        /// </summary>
        void ApplyPhysical(PhysicalOriginal o, int mass, int dur, int frag, int unbreak)
        {
            if (!Exists(o.Value)) return;
            if (mass >= 0 || o.MassChanged)
            {
                float target = mass < 0 ? o.GrabMass : Mathf.Max(.01f, o.GrabMass * Mathf.Clamp(mass, 1, 1000) / 100f);
                if (Exists(o.Grab)) Set(o.Grab, "massOriginal", target);
                if (o.Body != null && o.LastMass != mass) o.Body.mass = mass < 0 ? o.Mass : target;
                o.LastMass = mass; o.MassChanged = mass >= 0;
            }
            if (dur >= 0 || o.DurabilityChanged) { Set(o.Impact, "durability", dur < 0 ? o.Durability : o.Durability * Mathf.Clamp(dur, 1, 1000) / 100f); o.DurabilityChanged = dur >= 0; }
            if (frag >= 0 || o.FragilityChanged) { Set(o.Impact, "fragility", frag < 0 ? o.Fragility : o.Fragility * Mathf.Clamp(frag, 0, 1000) / 100f); o.FragilityChanged = frag >= 0; }
            // The unbreakable rule can only add indestructibility: an object that is already
            // indestructible stays so whatever the rule is.
            if (unbreak >= 0 || o.UnbreakableChanged) { Set(o.Impact, "isIndestructible", unbreak < 0 ? o.Indestructible : unbreak == 1 || o.Indestructible); o.UnbreakableChanged = unbreak >= 0; }
        }

        /// <summary>
        /// Sets temporary overrides of 50, 200 and 50 percent for one valuable, refreshes, then
        /// checks the native fields. The finally block resets the overrides with -2 and refreshes
        /// again, whether or not the checks ran.
        /// </summary>
        void QaPhysical(object v, string name)
        {
            if (!LiveAllowed() || qaOverrides == null) return;
            Override("loot", name, "mass percent", 50); Override("loot", name, "durability percent", 200); Override("loot", name, "fragility percent", 50);
            try
            {
                RefreshPhysics();
                if (!physical.TryGetValue(ID(v), out PhysicalOriginal o)) { Qa("SKIP", "Native valuable physics", "Rigidbody or impact detector is unavailable"); return; }
                // The expected values are half the grab mass, double the durability and half the
                // fragility, each within .01.
                AssertQa("Native mass multiplier", Math.Abs(F(o.Grab, "massOriginal", 0) - Mathf.Max(.01f, o.GrabMass * .5f)) < .01f, "Original mass " + o.GrabMass + "; actual " + F(o.Grab, "massOriginal", 0));
                AssertQa("Native durability multiplier", Math.Abs(F(o.Impact, "durability", 0) - o.Durability * 2) < .01f, "Original durability " + o.Durability + "; actual " + F(o.Impact, "durability", 0));
                AssertQa("Native fragility multiplier", Math.Abs(F(o.Impact, "fragility", 0) - o.Fragility * .5f) < .01f, "Original fragility " + o.Fragility + "; actual " + F(o.Impact, "fragility", 0));
            }
            finally { Override("loot", name, "mass percent", -2); Override("loot", name, "durability percent", -2); Override("loot", name, "fragility percent", -2); RefreshPhysics(); }
        }

        /// <summary>
        /// A Harmony prefix: returning false skips the native Break entirely. It runs only on the
        /// host and reads local rules through R, not SharedRule. The first argument is scaled by
        /// "value loss percent", so a loss of 1000 at 50 percent becomes 500. Orbs are left
        /// unchanged.
        /// </summary>
        static bool ValuableBreak(object __instance, ref float __0, ref bool __3)
        {
            if (P == null || !Host() || !Rules()) return true;
            try
            {
                object v = Get(__instance, "valuableObject"); if (!Exists(v) || IsOrb(v)) return true;
                string name = LootName(v);
                if (P.R("loot", name, "unbreakable") == 1) return false;
                int percent = P.R("loot", name, "value loss percent");
                if (percent >= 0) __0 = Math.Max(0, __0 * Mathf.Clamp(percent, 0, 1000) / 100f);
            }
            catch (Exception ex) { P.Error("Valuable break", ex); }
            return true;
        }

        int ViewId(object item)
        {
            PhotonView view = Get(item, "photonView") as PhotonView;
            // Falls back to a PhotonView on a parent, then on any child including inactive ones.
            // It returns 0 when none is found.
            if (view == null && item is Component c) view = c.GetComponentInParent<PhotonView>() ?? c.GetComponentInChildren<PhotonView>(true);
            return view == null ? 0 : view.ViewID;
        }

        NetObservation ObserveNetwork(string nonce)
        {
            // The level uses the same levelsCompleted + 1 formula as SharedRule, so host and
            // client samples compare directly.
            NetObservation o = new NetObservation { Nonce = nonce, Level = Math.Max(1, I(S("RunManager"), "levelsCompleted", 0) + 1), CurrencyK = Currency(), HaulK = Haul(), Actor = PhotonNetwork.LocalPlayer.ActorNumber, MenuOpen = open, Orbs = new Dictionary<int, int>(), Valuables = new Dictionary<int, int>(), Enemies = new Dictionary<int, bool>() };
            if (!InLevel()) return o;
            foreach (object enemy in Parents().Take(1000)) { int id = ViewId(enemy); if (id > 0) o.Enemies[id] = Active(enemy); }
            // The 1000 and 1200 caps match the counts ReceiveAudit accepts. Valuables whose dollar
            // value is not yet set are skipped. Orbs and other valuables are stored in separate
            // maps keyed by view ID.
            foreach (object v in Find("ValuableObject").Take(1200)) { int id = ViewId(v); if (id <= 0 || !B(v, "dollarValueSet")) continue; (IsOrb(v) ? o.Orbs : o.Valuables)[id] = ClampMoney(F(v, "dollarValueCurrent", 0)); }
            return o;
        }

        /// <summary>
        /// Throws when the caller is not hosting a level, when an audit is already running, or when
        /// no other active player is present. The "N" format gives a 32-character nonce, which is
        /// the length clients check. The host's baseline sample is taken now, with a six-second
        /// deadline.
        /// </summary>
        void StartMultiplayerAudit()
        {
            if (!Host() || authorityRoom == null || !InLevel()) throw new InvalidOperationException("Host a multiplayer gameplay map first");
            if (auditNonce != "") throw new InvalidOperationException("Audit is already running");
            auditActors = authorityRoom.Players.Values.Where(x => !x.IsInactive && x.ActorNumber != initialMaster).Select(x => x.ActorNumber).ToArray();
            if (auditActors.Length == 0) throw new InvalidOperationException("At least one other player must be in the room");
            auditNonce = System.Guid.NewGuid().ToString("N");
            auditRoom = authorityRoom;
            auditResponses.Clear(); auditHost = ObserveNetwork(auditNonce); auditDeadline = Time.unscaledTime + 6;
            PhotonNetwork.RaiseEvent(RulesEvent, new object[] { AuditRequestMagic, auditNonce }, new RaiseEventOptions { TargetActors = auditActors }, SendOptions.SendReliable);
            auditStatus = "Waiting for observations from " + auditActors.Length + " client(s)";
        }

        void ReceiveAudit(EventData ev, string magic, string body)
        {
            if (authorityRoom == null || migrated) return;
            if (magic == AuditRequestMagic)
            {
                // A client answers only the initial master, only while in a level, and never when
                // it is the host itself.
                if (Host() || ev.Sender != initialMaster || body.Length != 32 || !InLevel()) return;
                try
                {
                    string reply = JsonConvert.SerializeObject(ObserveNetwork(body));
                    if (reply.Length <= 24000) PhotonNetwork.RaiseEvent(RulesEvent, new object[] { AuditReplyMagic, reply }, new RaiseEventOptions { TargetActors = new[] { initialMaster } }, SendOptions.SendReliable);
                }
                catch (Exception ex) { Error("Client audit observation", ex); }
                return;
            }
            if (!Host() || auditNonce == "" || !auditActors.Contains(ev.Sender)) return;
            NetObservation observation = JsonConvert.DeserializeObject<NetObservation>(body);
            // A reply is kept only if its nonce is current, its actor equals the sender, and its
            // maps are present and within the caps. A later valid reply from the same actor
            // overwrites the earlier one.
            if (observation == null || observation.Nonce != auditNonce || observation.Actor != ev.Sender || observation.Orbs == null || observation.Valuables == null || observation.Enemies == null || observation.Orbs.Count + observation.Valuables.Count > 1200 || observation.Enemies.Count > 1000) return;
            auditResponses[ev.Sender] = observation;
        }

        void AuditTick()
        {
            if (auditNonce == "") return;
            // The audit is cancelled when the room, host role or map changes before it finishes.
            if (authorityRoom != auditRoom || migrated || !Host() || !InLevel()) { auditStatus = "Audit cancelled: host, room or map changed"; auditNonce = ""; return; }
            // The report is written once every targeted actor has replied or the deadline has
            // passed.
            if (auditResponses.Count < auditActors.Length && Time.unscaledTime < auditDeadline) return;
            try
            {
                NetObservation host = ObserveNetwork(auditNonce);
                List<string> lines = new List<string>(); lines.Add("TORVORA'S TOOLKIT v" + Version + " | torvora"); lines.Add(DateTime.Now.ToString("O")); lines.Add(NetworkSummary()); lines.Add("Read-only snapshot. Currency/haul are native thousands; object values are dollars. Unstable observations are WARN, never proof of a defect."); lines.Add("Host level=" + auditHost.Level + " currency=" + auditHost.CurrencyK + " haul=" + auditHost.HaulK);
                foreach (int actor in auditActors)
                {
                    if (!auditResponses.TryGetValue(actor, out NetObservation r)) { lines.Add("[SKIP] Actor " + actor + ": no reply (mod missing, version mismatch, map not ready or timeout)"); continue; }
                    lines.Add("Actor " + actor + " level=" + r.Level + " currency=" + r.CurrencyK + " haul=" + r.HaulK); lines.Add((r.MenuOpen ? "[FAIL]" : "[PASS]") + " Client menu closed");
                    // The host's start baseline is compared with a fresh sample. If host stats
                    // moved in between, the client comparison is reported as WARN rather than
                    // PASS.
                    bool stable = auditHost.CurrencyK == host.CurrencyK && auditHost.HaulK == host.HaulK && auditHost.Level == host.Level;
                    lines.Add(!stable ? "[WARN] Host stats changed while collecting samples" : r.Level == host.Level && r.CurrencyK == host.CurrencyK && r.HaulK == host.HaulK ? "[PASS] Native currency and haul match" : "[WARN] Native currency, haul or level differs; repeat while idle");
                    CompareObjects("orb values", auditHost.Orbs, host.Orbs, r.Orbs, lines); CompareObjects("valuable values", auditHost.Valuables, host.Valuables, r.Valuables, lines); CompareObjects("enemy activity", auditHost.Enemies, host.Enemies, r.Enemies, lines);
                }
                // The report overwrites the same file under root/QA each time. The finally block
                // clears the nonce, so a new audit can start even after a failure.
                string output = Path.Combine(root, "QA"); Directory.CreateDirectory(output); File.WriteAllLines(Path.Combine(output, "multiplayer-audit-latest.txt"), lines);
                auditStatus = "Audit complete: " + auditResponses.Count + " / " + auditActors.Length + " replied; see QA/multiplayer-audit-latest.txt";
                Log(auditStatus);
            }
            catch (Exception ex) { auditStatus = "Audit failed: " + ex.Message; Error("Multiplayer audit", ex); }
            finally { auditNonce = ""; }
        }
    }
}
