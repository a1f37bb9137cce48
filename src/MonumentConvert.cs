/*
 * Converts a generated core monument standing in the Ashlands or Deep North biome into the
 * Grausten prefab. It waits one frame, then checks that the view is valid and owned, and looks up
 * the biome. It then builds a persistent replacement ZDO carrying the old id, activated flag and
 * any name, and instantiates the Grausten prefab bound to that ZDO. If the clone fails to adopt
 * the ZDO, the clone and the ZDO are discarded and the old monument stays. Otherwise the
 * replacement is registered and the old monument is destroyed.
 */
using System.Collections;
using UnityEngine;

namespace PortalMonuments;

// A generated core monument that stands in the Ashlands or the Deep North is swapped for the
// Grausten monument (its id, name, and activated flag carry over). Built monuments and other
// biomes are untouched.
internal static class MonumentConvert
{
    // Runs one frame after the monument has loaded.
    public static IEnumerator Run(PortalMonument old, ZNetView nview)
    {
        yield return null; // let the rest of the instance finish loading first
        // The object or its network view may have gone during the frame that was waited.
        if (old == null || nview == null || !nview.IsValid())
        {
            yield break;
        }

        ZDO zdo = nview.GetZDO();
        if (Utils.GetPrefabName(old.gameObject) != MonumentCore.PrefabName)
        {
            yield break; // only the plain core monument converts
        }

        // Requiring ownership means only the client that owns the monument creates the
        // replacement.
        if (!nview.IsOwner() || !ZNetScene.instance.HaveInstance(zdo))
        {
            yield break; // only the owner converts, and only while it is loaded
        }

        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(zdo.GetPosition());
        switch (biome)
        {
            case Heightmap.Biome.AshLands:
            case Heightmap.Biome.DeepNorth:
                // The prefab is looked up by the stable hash of its name.
                GameObject graustenPrefab = ZNetScene.instance.GetPrefab(MonumentCore.GraustenPrefabName.GetStableHashCode());
                if (graustenPrefab == null)
                {
                    yield break; // the Grausten prefab isn't registered
                }

                string id = zdo.GetString(PortalMonument.IdKey, "");

                // The replacement's ZDO is created here and handed to Instantiate, so the new
                // monument starts out with the old monument's data.
                ZDO replacement = ZDOMan.instance.CreateNewZDO(zdo.GetPosition(), graustenPrefab.name.GetStableHashCode());
                replacement.Persistent = true;
                replacement.SetPrefab(graustenPrefab.name.GetStableHashCode());
                replacement.SetRotation(zdo.GetRotation());
                replacement.Set(PortalMonument.IdKey, id);
                replacement.Set(PortalMonument.ActivatedKey, zdo.GetBool(PortalMonument.ActivatedKey, false));
                string monumentName = zdo.GetString(MonumentNames.NameKey, "");
                if (monumentName.Length > 0)
                {
                    replacement.Set(MonumentNames.NameKey, monumentName);
                }

                GameObject clone;
                // The init ZDO is set only around Instantiate and reset in finally, so later
                // instantiations never pick it up, even after an exception.
                ZNetView.m_useInitZDO = true;
                ZNetView.m_initZDO = replacement;
                try
                {
                    clone = Object.Instantiate(graustenPrefab, zdo.GetPosition(), zdo.GetRotation());
                }
                finally
                {
                    ZNetView.m_initZDO = null;
                    ZNetView.m_useInitZDO = false;
                }

                // The clone must have adopted the prepared ZDO. Otherwise the clone and the new
                // ZDO are both discarded and the old monument is left as it is.
                if (clone == null || clone.GetComponent<ZNetView>()?.GetZDO() != replacement)
                {
                    if (clone != null)
                    {
                        Object.Destroy(clone);
                    }

                    ZDOMan.instance.DestroyZDO(replacement);
                    Jotunn.Logger.LogWarning("Monument convert: could not convert " + id + " at " + zdo.GetPosition() + ", kept the stone one");
                    yield break;
                }

                // Register the new monument and clear the old one's id before it goes.
                MonumentRegistry.OnLocalChange(replacement);
                zdo.Set(PortalMonument.IdKey, "");
                nview.Destroy();
                Jotunn.Logger.LogInfo("Monument convert: " + id + " at " + replacement.GetPosition() + " is now a Grausten monument");
                yield break;
        }
    }
}
