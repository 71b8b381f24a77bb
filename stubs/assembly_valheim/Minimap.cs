// Stand-in for the game's Minimap: the map's pins and whether the large map is open.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Boss = 9 }

    public class PinData
    {
        public Vector3 m_pos;
        public PinType m_type;
        public string m_name;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    bool m_largeMap;
    Vector3 m_mapCenter;

    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The keys are fixed here; the game reads its bindable Map input instead of the M key
    /// directly.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) m_largeMap = !m_largeMap;
        else if (Input.GetKeyDown(KeyCode.Escape)) m_largeMap = false;
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_largeMap;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save)
    {
        foreach (PinData pin in m_pins)
            if (pin.m_type == type && pin.m_name == name && pin.m_save == save && Vector3.Distance(pin.m_pos, pos) < 1f) return true;
        return false;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        m_mapCenter = point;
        m_largeMap = true;
    }
}
