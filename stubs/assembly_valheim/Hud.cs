// Stand-in for the game's screens that take the keyboard (InventoryGui, Menu, TextInput, StoreGui) and MessageHud's kinds.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class InventoryGui : MonoBehaviour
{
    static InventoryGui m_instance;

    void Awake()
    {
        m_instance = this;
    }

    /// <summary>
    /// Here shown means active and enabled; the game's InventoryGui stays active while closed and
    /// tracks whether it is shown itself.
    /// </summary>
    public static bool IsVisible()
    {
        return m_instance != null && m_instance.isActiveAndEnabled;
    }
}

public class Menu : MonoBehaviour
{
    static Menu m_instance;

    void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.isActiveAndEnabled;
    }
}

public class TextInput : MonoBehaviour
{
    static TextInput m_instance;

    void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.isActiveAndEnabled;
    }
}

public class StoreGui : MonoBehaviour
{
    static StoreGui m_instance;

    void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.isActiveAndEnabled;
    }
}
