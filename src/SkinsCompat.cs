using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;

namespace GalbeZa {
/// <summary>
/// When R2API's skins module is loaded, a skin it applies again through ModelSkinController puts
/// the base materials of Seven's SkinDefs back on his parts. Seven's recolour is put back after
/// every such apply.
/// </summary>
internal static class SkinsCompat {
    const string Guid = "com.bepis.r2api.skins";

    internal static void Install(string harmonyId) {
        // Without the module nothing is patched.
        if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
        // Last, so the recolour comes after any other postfix that sets materials.
        new Harmony(harmonyId).Patch(AccessTools.Method(typeof(ModelSkinController), nameof(ModelSkinController.ApplySkin)),
            postfix: new HarmonyMethod(typeof(SkinsCompat), nameof(Postfix)) { priority = Priority.Last });
        SevenAssets.Log.LogInfo("Skins compatibility patch ON (" + Guid + "): Seven's recolour is kept when a skin is applied again.");
    }

    static void Postfix(ModelSkinController __instance) {
        foreach (SevenSkinModel model in __instance.GetComponentsInChildren<SevenSkinModel>(true))
            if (model.skin >= 0) model.Apply(model.skin);
    }
}
}
