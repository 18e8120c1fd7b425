// Stand-in for the game's world services: ZNetScene with its prefabs (kept under an inactive root
// until instantiated), ZNetView, ZoneSystem and WorldGenerator (the height of the terrain layer).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        var root = new GameObject("_NetSceneRoot");
        root.SetActive(false);
        root.transform.SetParent(transform, false);
        // A stone wall piece, 4 m across, 2 m tall and 1 m thick, standing on its origin.
        var wall = new GameObject("stone_wall_4x2") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.SetParent(root.transform, false);
        BoxCollider box = wall.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(4f, 2f, 1f);
        wall.AddComponent<ZNetView>();
        var model = new GameObject("model") { layer = wall.layer };
        model.transform.SetParent(wall.transform, false);
        model.transform.localPosition = box.center;
        model.transform.localScale = box.size;
        model.AddComponent<MeshRenderer>();
        m_prefabs[wall.name] = wall;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go) => Object.Destroy((Object)go);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Valid once the object is in the world (a prefab is not).</summary>
    public bool IsValid() => gameObject.activeInHierarchy;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) => TerrainHeight(p.x, p.z);

    /// <summary>The top of the terrain layer under a point, 0 where there is none.</summary>
    internal static float TerrainHeight(float x, float z) =>
        Physics.Raycast(new Vector3(x, 1000f, z), Vector3.down, out RaycastHit hit, 2000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : 0f;
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public float GetHeight(float x, float z) => ZoneSystem.TerrainHeight(x, z);
}
