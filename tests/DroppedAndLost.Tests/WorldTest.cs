using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace DroppedAndLost.Tests
{
    // Each test gets a new world on a listen server (host "Hal") with the plugin loaded
    // once, as BepInEx loads it, and the settings as they were first written.
    public abstract class WorldTest
    {
        private static string s_defaults;
        private static int s_worlds;
        private readonly StringWriter _out = new StringWriter();

        protected static string Cfg { get { return Path.Combine(Paths.ConfigPath, "com.braderix.droppedandlost.cfg"); } }
        protected string Output { get { return _out.ToString(); } }

        protected WorldTest()
        {
            // Each test captures its own console output.
            Console.SetOut(_out);
            // The plugin is loaded once per process, and later tests only restore its
            // first-written settings.
            if (s_defaults == null)
            {
                Paths.ConfigPath = Directory.CreateTempSubdirectory("dal").FullName;
                new GameObject("BepInEx_Manager").AddComponent(typeof(DroppedAndLostPlugin));
                s_defaults = File.ReadAllText(Cfg);
            }
            Sim.Start("World" + ++s_worlds, "Hal");
            // Restoring after Start undoes any edits a previous test left in the file.
            if (File.ReadAllText(Cfg) != s_defaults) Write(s_defaults);
            // The host joins first, so Hal counts in every presence and spawn check.
            Sim.Join("Hal", null);
        }

        protected static void Set(string key, string value)
        {
            // key is used as a regex fragment, so it must contain no special characters.
            Write(Regex.Replace(File.ReadAllText(Cfg), "(?m)^" + key + " = .*$", key + " = " + value));
        }

        private static void Write(string cfg)
        {
            Edit(Cfg, cfg);
            Sim.Wait(1.6f);  // the next poll of the file, then the next half-second tick
        }

        // An edit whose write time differs from the last one, however soon it follows.
        protected static void Edit(string path, string text)
        {
            DateTime last = File.GetLastWriteTimeUtc(path);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, last.AddSeconds(1));
        }

        protected int Count(string text) { return Regex.Matches(Output, Regex.Escape(text)).Count; }

        protected static float FromStones(Client c)
        {
            // Only horizontal distance counts, and height is ignored.
            float dx = c.Position.x - Sim.Stones.x, dz = c.Position.z - Sim.Stones.z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
