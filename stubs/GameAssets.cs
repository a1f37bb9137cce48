/*
 * Stand-in for the game's own assets (the game's types, global namespace): the vanilla prefabs that
 * the plug-in looks up, built in code under one inactive holder: items, the hammer's piece table,
 * the stone pillar, the wooden portal, the ward, the Grausten and stone floors, a wisp, the start
 * temple location and some vegetation.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameAssets
{
    private static GameObject _holder;
    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    private static ZoneSystem.ZoneLocation _startTemple;
    public static readonly string[] Items = { "Stone", "Wood", "GreydwarfEye", "SurtlingCore", "Coins", "Iron", "Grausten", "MoltenCore", "CopperOre" };

    public static GameObject Get(string name)
    {
        Load();
        return Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    public static IEnumerable<GameObject> All { get { Load(); return Prefabs.Values.ToArray(); } }
    public static IEnumerable<GameObject> ItemPrefabs => Items.Select(Get);
    public static IEnumerable<GameObject> Vegetation() => new[] { Get("Beech1"), Get("Rock_3") };

    /// <summary>
    /// Only the start temple is returned, whereas the game registers many vanilla locations.
    /// </summary>
    public static IEnumerable<ZoneSystem.ZoneLocation> VanillaLocations()
    {
        Load();
        return new[] { _startTemple };
    }

    private static GameObject Make(string name, params System.Type[] components)
    {
        GameObject prefab = new GameObject(name, components);
        prefab.transform.SetParent(_holder.transform, false);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static Material Mat(string name, string shader = "Standard") => new Material(Shader.Find(shader)) { name = name };

    public static void Load()
    {
        if (_holder != null) return;
        _holder = new GameObject("GameAssets");
        _holder.SetActive(false);
        foreach (string item in Items)
        {
            GameObject prefab = Make(item, typeof(ZNetView), typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = item != "Iron" && item != "CopperOre";
        }
        Make(Jotunn.Configs.PieceTables.Hammer, typeof(PieceTable));
        GameObject placeSound = Make("sfx_build_hammer_stone", typeof(ZSFX), typeof(AudioSource));
        GameObject pillar = Make("stone_pillar", typeof(ZNetView), typeof(Piece));
        pillar.GetComponent<Piece>().m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        pillar.layer = LayerMask.NameToLayer("piece");
        pillar.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 1f);
        pillar.GetComponent<Piece>().m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = placeSound } };
        GameObject portal = Make("portal_wood", typeof(ZNetView), typeof(Piece), typeof(TeleportWorld));
        portal.GetComponent<Piece>().m_name = "$piece_portal";
        GameObject particles = new GameObject("particles", typeof(ParticleSystem));
        particles.transform.SetParent(portal.transform, false);
        particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "portal_particles" };
        Get(Jotunn.Configs.PieceTables.Hammer).GetComponent<PieceTable>().m_pieces.AddRange(new[] { pillar, portal });

        GameObject ward = Make("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        GameObject hum = new GameObject("hum", typeof(AudioSource));
        hum.transform.SetParent(ward.transform, false);
        hum.GetComponent<AudioSource>().clip = new AudioClip { name = "ward_hum" };
        GameObject activate = Make("fx_guardstone_activate", typeof(Light));
        GameObject activateSfx = new GameObject("sfx", typeof(ZSFX), typeof(AudioSource));
        activateSfx.transform.SetParent(activate.transform, false);
        activateSfx.GetComponent<AudioSource>().clip = new AudioClip { name = "ward_activate" };
        ward.GetComponent<PrivateArea>().m_activateEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = activate } };

        GameObject graustenFloor = Make("Piece_grausten_floor_2x2", typeof(ZNetView), typeof(Piece));
        GameObject graustenMesh = new GameObject("mesh", typeof(MeshFilter), typeof(MeshRenderer));
        graustenMesh.transform.SetParent(graustenFloor.transform, false);
        graustenMesh.GetComponent<MeshRenderer>().sharedMaterials = new[] { Mat("Grausten_mat"), Mat("Grausten_Broken_mat") };
        GameObject stoneFloor = Make("stone_floor_2x2", typeof(ZNetView), typeof(Piece));
        GameObject stoneNew = new GameObject("new");
        stoneNew.transform.SetParent(stoneFloor.transform, false);
        GameObject stoneHigh = new GameObject("high", typeof(MeshFilter), typeof(MeshRenderer));
        stoneHigh.transform.SetParent(stoneNew.transform, false);
        stoneHigh.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "stone", color = new Color(0.45f, 0.44f, 0.42f) };

        GameObject wisp = Make("LuredFaderEmber", typeof(Light), typeof(TrailRenderer));
        Make("Spawner_Wisp", typeof(WispSpawner)).GetComponent<WispSpawner>().m_wispPrefab = wisp;

        foreach (string tree in new[] { "Beech1", "Rock_3" })
        {
            GameObject prefab = Make(tree, typeof(ZNetView), typeof(BoxCollider));
            prefab.layer = LayerMask.NameToLayer("static_solid");
            prefab.GetComponent<BoxCollider>().center = new Vector3(0f, 5f, 0f);
            prefab.GetComponent<BoxCollider>().size = new Vector3(1f, 10f, 1f);
        }

        GameObject temple = Make("StartTemple", typeof(Location));
        temple.GetComponent<Location>().m_exteriorRadius = 20f;
        GameObject circle = new GameObject("spawn_circle", typeof(ZNetView));
        circle.transform.SetParent(temple.transform, false);
        _startTemple = new ZoneSystem.ZoneLocation
        {
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(temple),
            m_biome = Heightmap.Biome.Meadows,
            m_quantity = 1,
            m_prioritized = true,
            m_exteriorRadius = 20f,
            m_maxDistance = 1000f,
            m_minAltitude = 1f,
            m_maxTerrainDelta = 3f,
            m_iconAlways = true,
        };
    }
}
