// Stand-in for an item-sharing plug-in (ItemShare): its entry under one of its GUIDs and its sharing of a held item as a pickup; only what the start and the tests call, in plain form.
using BepInEx;
using RoR2;
using UnityEngine;

namespace ItemShare
{
    [BepInPlugin("com.majai.itemshare", "ItemShare", "1.0.0")]
    public sealed class ItemSharePlugin : BaseUnityPlugin
    {
        /// <summary>Shares one of the body's held items with the team: a copy drops at its feet as a pickup.</summary>
        public static void Share(CharacterBody body, ItemIndex item)
        {
            if (body && body.inventory && body.inventory.GetItemCount(item) > 0)
                PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(item), body.transform.position, Vector3.up * 15f);
        }
    }
}
