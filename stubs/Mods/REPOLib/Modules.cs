// Stand-in for the optional REPOLib mod: its Valuables and Enemies modules (registered content, spawning it into the level).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        /// <summary>The valuable prefab references the game registered, from every volume list of the director.</summary>
        public static IReadOnlyList<PrefabRef> AllValuables
        {
            get
            {
                var director = ValuableDirector.instance;
                if (director == null) return new List<PrefabRef>();
                return new[] { director.tinyValuables, director.smallValuables, director.mediumValuables, director.bigValuables, director.wideValuables, director.tallValuables, director.veryTallValuables }.SelectMany(list => list).ToList();
            }
        }

        /// <summary>Makes the valuable in the level on the host; it gets its value on its first frame, as any valuable made outside the director's slots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation)
        {
            if (valuable == null || valuable.Prefab == null || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return null;
            var item = Object.Instantiate(valuable.Prefab, position, rotation);
            var valuableObject = item.GetComponent<ValuableObject>();
            if (valuableObject != null && valuableObject.photonView != null) valuableObject.photonView.ViewID = EnemyDirector.NextSceneViewID();
            return item;
        }
    }

    public static class Enemies
    {
        /// <summary>Every enemy setup of the director's difficulty tiers.</summary>
        public static IReadOnlyList<EnemySetup> AllEnemies
        {
            get
            {
                var director = EnemyDirector.instance;
                if (director == null) return new List<EnemySetup>();
                return director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3).ToList();
            }
        }

        /// <summary>
        /// Makes an enemy for each prefab of the setup at the position and registers it with the director, as the level's
        /// plan does. A despawned one waits for the game's own timer; otherwise it is spawned now (so the game's rules apply).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var made = new List<EnemyParent>();
            if (setup == null || EnemyDirector.instance == null || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return made;
            foreach (var prefab in setup.spawnObjects)
            {
                var copy = Object.Instantiate(prefab, position, rotation);
                var parent = copy.GetComponent<EnemyParent>();
                if (parent == null) { Object.Destroy(copy); continue; }
                parent.photonView.ViewID = EnemyDirector.NextSceneViewID();
                parent.DespawnedTimer = 0f;
                EnemyDirector.instance.enemiesSpawned.Add(parent);
                made.Add(parent);
                if (!spawnDespawned) parent.Spawn();
            }
            return made;
        }
    }
}
