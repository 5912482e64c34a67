// Stand-in for the game's console: a registered ConsoleCommand runs when its line is typed; AddString
// collects what it writes back.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>The lines written back to this console, oldest first.</summary>
    public readonly List<string> Lines = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string[] Args;

        public string FullLine;

        public Terminal Context;

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public void AddString(string text)
    {
        Lines.Add(text);
    }

    /// <summary>Runs the command the line names; an unknown command is answered as such.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0)
        {
            return;
        }

        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(args);
        }
        else if (!silentFail)
        {
            AddString("Unknown command " + args[0]);
        }
    }

    /// <summary>A chat line said by the user: "user: text".</summary>
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        AddString(user + ": " + text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    public static bool visible;

    public static bool IsVisible() => visible;
}
