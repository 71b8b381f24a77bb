// Stand-in for the game's EffectList: effect prefabs spawned together at a point.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores variant and parentID, unlike the game, which skips effects whose variant
    /// does not match the one asked for.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default(ZDOID))
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            go.transform.localScale = go.transform.localScale * scale;
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
