/*
 * Holds one store item's texts, category, tier and ItemDef; price comes from
 * DeadlockStore.TierPrice(tier), resale is half (integer division), and the icon path is built
 * from id.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    internal sealed class DeadlockItem
    {
        internal string id;
        internal string name;
        internal string summary;
        internal string description;
        internal DeadlockCategory category;
        internal int tier;
        internal ItemDef def;
        internal int Price => DeadlockStore.TierPrice(tier);
        internal int SellValue => Price / 2;
        internal string Icon => "store/item_" + id + ".png";
    }
}
