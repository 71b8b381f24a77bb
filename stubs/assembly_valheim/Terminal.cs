// Stand-in for the game's Terminal, Console and Chat: the command registry, the F5 console and the chat box.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        internal ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;
    static bool m_cheat;

    protected bool m_focused;
    public List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "list the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " " + c.Description);
        });
        // Toggles cheats with no permission check, whereas on a server the game lets only the host
        // or an admin enable them.
        new ConsoleCommand("devcommands", "toggle cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Debug.Log(text);
    }

    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        ConsoleCommand command;
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out command)) AddString("Unknown command " + text);
        else if (command.IsCheat && !m_cheat) AddString("Cheat command " + command.Command + " needs devcommands");
        else command.m_action(args);
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_focused = !m_focused;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_focused;
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
    }

    public bool HasFocus()
    {
        return m_focused;
    }
}
