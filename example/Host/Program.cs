// Starts the host: every plug-in in the plugins folder, a local world, frames, and standard input as console lines.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            Launcher.Start(Paths.PluginPath);
            // Only plug-ins the chainloader actually started are listed; one skipped for a missing
            // hard dependency never reaches PluginInfos.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                System.Console.WriteLine("Started " + info.Metadata.Name + " " + info.Metadata.Version);
            }

            Engine.Run(1f);
            global::Console console = global::Console.instance;
            string line;
            // ReadLine gives null at the end of standard input, which ends the loop and with it
            // the host.
            while ((line = System.Console.In.ReadLine()) != null)
            {
                // The console's line count is taken before the command runs, so that the loop
                // below echoes only the lines this command added.
                int seen = console.Lines.Count;
                System.Console.WriteLine("> " + line);
                console.TryRunCommand(line);
                for (int i = seen; i < console.Lines.Count; i++)
                {
                    System.Console.WriteLine(console.Lines[i]);
                }

                Engine.Step();
            }
        }
    }
}
