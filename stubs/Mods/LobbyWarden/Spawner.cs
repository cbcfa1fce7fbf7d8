// Stand-in for the optional Lobby Warden mod: its Spawner (makes an enemy or a valuable from a prefab) and its warden command.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    public static class Spawner
    {
        /// <summary>
        /// Makes a copy of the prefab (a prefab reference or a GameObject) in the level on the host. An enemy is registered
        /// with the director and spawned now when activate is set, else it waits for the game's timer; a valuable gets its
        /// value on its first frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Make(object what, Vector3 position, Quaternion rotation, bool activate)
        {
            var prefab = what is PrefabRef reference ? reference.Prefab : what as GameObject;
            if (prefab == null || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return null;
            var made = Object.Instantiate(prefab, position, rotation);
            var parent = made.GetComponent<EnemyParent>();
            if (parent != null)
            {
                parent.photonView.ViewID = EnemyDirector.NextSceneViewID();
                parent.DespawnedTimer = 0f;
                EnemyDirector.instance.enemiesSpawned.Add(parent);
                if (activate) parent.Spawn();
            }
            else
            {
                var valuable = made.GetComponent<ValuableObject>();
                if (valuable != null && valuable.photonView != null) valuable.photonView.ViewID = EnemyDirector.NextSceneViewID();
            }
            return made;
        }

        [Command("warden", "warden enemy <name> [dormant] | warden valuable <name> — Lobby Warden makes that enemy or valuable in front of the local player")]
        private static void Warden(string[] args)
        {
            if (args.Length < 2) throw new ArgumentException("usage: warden enemy|valuable <name>");
            string name = string.Join(" ", args.Skip(1).Where(word => !word.Equals("dormant", StringComparison.OrdinalIgnoreCase)));
            object what = args[0].Equals("enemy", StringComparison.OrdinalIgnoreCase)
                ? new[] { EnemyDirector.instance.enemiesDifficulty1, EnemyDirector.instance.enemiesDifficulty2, EnemyDirector.instance.enemiesDifficulty3 }.SelectMany(tier => tier).SelectMany(setup => setup.spawnObjects)
                    .FirstOrDefault(prefab => prefab.GetComponent<EnemyParent>()?.enemyName.Equals(name, StringComparison.OrdinalIgnoreCase) == true)
                : new[] { ValuableDirector.instance.tinyValuables, ValuableDirector.instance.smallValuables, ValuableDirector.instance.mediumValuables, ValuableDirector.instance.bigValuables,
                    ValuableDirector.instance.wideValuables, ValuableDirector.instance.tallValuables, ValuableDirector.instance.veryTallValuables }.SelectMany(list => list)
                    .FirstOrDefault(reference => reference.PrefabName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (what == null) throw new ArgumentException("Lobby Warden knows no " + args[0] + " named " + name);
            var player = Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(avatar => avatar.isLocal);
            var position = player != null ? player.transform.position + player.transform.forward * 3f : Vector3.zero;
            var made = Make(what, position, Quaternion.identity, !args.Contains("dormant", StringComparer.OrdinalIgnoreCase));
            var parent = made != null ? made.GetComponent<EnemyParent>() : null;
            Console.WriteLine(made == null ? "Lobby Warden: " + name + " was not made" : "Lobby Warden: made " + name + (parent == null ? "" : parent.Spawned ? " (active)" : " (dormant)"));
        }
    }
}
