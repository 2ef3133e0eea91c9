// Stand-in for the game's loadout (the skin picked per body) and the character-select mannequin that shows it: only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var skin) ? skin : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
        }
    }

    /// <summary>A player's pedestal on character select: an instance of the picked survivor's display, wearing the skin of the player's loadout.</summary>
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        [NonSerialized] public NetworkUser networkUser;
        [NonSerialized] SurvivorDef currentSurvivorDef;
        [NonSerialized] Loadout currentLoadout;
        [NonSerialized] Transform mannequinInstanceTransform;
        [NonSerialized] uint currentSkin;

        void Update()
        {
            if (!networkUser || networkUser.localUser == null) return;
            var survivor = networkUser.GetSurvivorPreference();
            currentLoadout = networkUser.localUser.userProfile.loadout;
            uint skin = survivor ? currentLoadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(survivor.bodyPrefab.name)) : 0u;
            if (survivor == currentSurvivorDef && skin == currentSkin) return;
            if (survivor != currentSurvivorDef)
            {
                if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
                currentSurvivorDef = survivor;
                mannequinInstanceTransform = survivor && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, transform).transform : null;
            }
            currentSkin = skin;
            ApplyLoadoutToMannequinInstance();
        }

        /// <summary>Puts the body's skin that the loadout names on the display's model.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ApplyLoadoutToMannequinInstance()
        {
            if (!mannequinInstanceTransform) return;
            var bodySkins = currentSurvivorDef.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
            var model = mannequinInstanceTransform.GetComponentInChildren<CharacterModel>();
            if (bodySkins && model && currentSkin < bodySkins.skins.Length) bodySkins.skins[currentSkin].Apply(model.gameObject);
        }
    }
}
