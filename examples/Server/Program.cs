// The host: starts the stand-in server, loads the plugin as BepInEx does, then reads
// one player action a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace DroppedAndLost.Example
{
    internal static class Program
    {
        /// <summary>
        /// Printed once at start and again after any line that Run rejects as unreadable.
        /// </summary>
        private const string Usage =
            "actions: join NAME [PLATFORM-ID] | leave NAME | move NAME X Z | die NAME | respawn NAME [X Z]\n" +
            "  chat NAME whisper|normal|shout|ping TEXT | spoof NAME OTHER TEXT | map NAME | public NAME on|off\n" +
            "  mods NAME [ID[|VER[|HASH]]]... | portal NAME | tag NAME ID TEXT | remove NAME ID | damage NAME ID\n" +
            "  destroy NAME ID | summon NAME ALTAR | keys NAME | look | wait SECONDS";

        /// <summary>
        /// The index in this array is the chat type passed to Client.Chat: "whisper" is 0, "normal"
        /// 1, "shout" 2 and "ping" 3.
        /// </summary>
        private static readonly string[] ChatTypes = { "whisper", "normal", "shout", "ping" };

        private static int Main(string[] args)
        {
            // "--listen NAME" makes NAME the host player, and any other argument names the config
            // folder, with the last one winning. For example, "--listen Ann cfg" gives host Ann
            // and config folder cfg, and no arguments gives host null and "BepInEx/config".
            string config = "BepInEx/config", host = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--listen" && i + 1 < args.Length) host = args[++i];
                else config = args[i];
            }
            // The folder must exist and Paths.ConfigPath must be set before the plugin is created.
            // The BaseUnityPlugin constructor builds the plugin's .cfg path from ConfigPath, and
            // ConfigFile writes that file straight away when it is missing.
            Directory.CreateDirectory(config);
            Paths.ConfigPath = Path.GetFullPath(config);
            Sim.Start("Dropped", host);

            // As BepInEx does: the [BepInPlugin] class goes on a new GameObject, which runs Awake.
            foreach (Type t in typeof(DroppedAndLostPlugin).Assembly.GetTypes())
                if (t.GetCustomAttribute<BepInPlugin>() != null) new GameObject("BepInEx_Manager").AddComponent(t);
            // Without --listen no player joins here, so every player comes from a "join" line.
            if (host != null) Sim.Join(host, null);
            Sim.Frame();
            Console.WriteLine(Usage);

            string line;
            // Reads until standard input ends, when ReadLine gives null. Sim.Frame runs after each
            // accepted line, whether or not Run could read it.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with '#' are skipped without echo, so a script
                // fed on standard input can carry comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // Splitting drops empty entries, so "move  Ann 3 4" still gives four tokens.
                // Because empty lines are skipped, a[0] always exists.
                if (!Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))) Console.WriteLine(Usage);
                Sim.Frame();
            }
            return 0;
        }

        // False when the line can't be read.
        private static bool Run(string[] a)
        {
            // Only the verb is lowered; player names, object ids and text keep their case.
            string verb = a[0].ToLowerInvariant();
            if (verb == "look") { Look(); return true; }
            if (verb == "wait") { if (a.Length != 2 || !TryFloat(a[1], out float s)) return false; Sim.Wait(s); return true; }
            // Every verb past "look" and "wait" needs a player name as its second token.
            if (a.Length < 2) return false;
            if (verb == "join")
            {
                // An optional third token is passed to Sim.Join as the platform id; without it
                // Sim.Join gets null.
                if (Sim.Find(a[1]) != null) Console.WriteLine(a[1] + " is already here");
                else Sim.Join(a[1], a.Length > 2 ? a[2] : null);
                return true;
            }
            Client c = Sim.Find(a[1]);
            // An unknown player still counts as a readable line, so true is returned and Usage is
            // not printed.
            if (c == null) { Console.WriteLine("no player named " + a[1]); return true; }
            switch (verb)
            {
                case "leave":
                    // The host player cannot be removed with "leave"; only the message is printed.
                    if (c.IsHost) Console.WriteLine("the host stays");
                    else c.Leave();
                    return true;
                case "move":
                    if (a.Length != 4 || !TryFloat(a[2], out float x) || !TryFloat(a[3], out float z)) return false;
                    // Only X and Z are given, and Sim.Ground turns them into the position the
                    // player moves to.
                    c.MoveTo(Sim.Ground(x, z));
                    Console.WriteLine(c.Name + " is at " + c.Position);
                    return true;
                case "die": c.Die(); return true;
                case "respawn":
                    // "respawn NAME" passes null to Respawn, and "respawn NAME X Z" passes the
                    // ground point at X, Z. Any other token count is unreadable.
                    if (a.Length == 2) { c.Respawn(null); return true; }
                    if (a.Length != 4 || !TryFloat(a[2], out float bx) || !TryFloat(a[3], out float bz)) return false;
                    c.Respawn(Sim.Ground(bx, bz));
                    return true;
                case "chat":
                    // Needs the type and at least one word of text. "chat Ann SHOUT hi there"
                    // gives type 2 and text "hi there", while an unknown type gives -1 and the
                    // line is rejected.
                    int type = a.Length > 3 ? Array.IndexOf(ChatTypes, a[2].ToLowerInvariant()) : -1;
                    if (type < 0) return false;
                    c.Chat(type, string.Join(" ", a, 3, a.Length - 3));
                    return true;
                case "spoof":
                    if (a.Length < 4) return false;
                    Client other = Sim.Find(a[2]);
                    if (other == null) Console.WriteLine("no player named " + a[2]);
                    else c.Chat(1, string.Join(" ", a, 3, a.Length - 3), other);
                    return true;
                case "map": c.WriteMap(); return true;
                case "public":
                    // Only the exact lowercase words "on" and "off" are accepted.
                    if (a.Length != 3 || (a[2] != "on" && a[2] != "off")) return false;
                    c.SetPublic(a[2] == "on");
                    return true;
                case "mods":
                    var mods = new List<string[]>();
                    // Each token after the name is one mod, split at '|'. For example, "mods Ann
                    // a|1.0 b" gives ["a","1.0"] and ["b"], and "mods Ann" reports an empty list.
                    for (int i = 2; i < a.Length; i++) mods.Add(a[i].Split('|'));
                    c.ReportMods(mods);
                    return true;
                case "portal": c.PlacePortal(); return true;
                case "keys":
                    Console.WriteLine(c.Name + " got: " + string.Join(", ", c.Keys));
                    // For the host this also shows the world's NoMap global key and whether the
                    // host's map mode is None.
                    if (c.IsHost)
                        Console.WriteLine("host: GetGlobalKey(NoMap) = " + ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap)
                            + ", map " + (Minimap.instance.m_mode == Minimap.MapMode.None ? "hidden" : "shown"));
                    return true;
                case "summon":
                    if (a.Length != 3) return false;
                    // Altar names match without regard to case, and the first match in Sim.Altars
                    // is used.
                    Sim.Altar altar = Sim.Altars.Find(al => string.Equals(al.Name, a[2], StringComparison.OrdinalIgnoreCase));
                    if (altar == null) Console.WriteLine("no altar named " + a[2]);
                    else c.Summon(altar);
                    return true;
            }
            // The rest act on an object.
            if (a.Length < 3 || (verb != "tag" && verb != "remove" && verb != "damage" && verb != "destroy")) return false;
            ZDO o = Sim.FindObject(a[2]);
            if (o == null) { Console.WriteLine("no object " + a[2]); return true; }
            if (verb == "tag") c.Tag(o, string.Join(" ", a, 3, a.Length - 3));
            else if (verb == "remove") c.Remove(o);
            else if (verb == "damage") c.Damage(o);
            else c.Destroy(o.m_uid);
            return true;
        }

        private static void Look()
        {
            foreach (Client p in Sim.Players) Console.WriteLine("player " + p.Describe());
            // Portals are the objects whose prefab is a portal prefab, each shown with its
            // creator's id resolved to a player name by Sim.NameOfPlayer.
            foreach (ZDO z in ZDOMan.instance.GetPortalList())
                Console.WriteLine("portal " + z.m_uid + " of " + Sim.NameOfPlayer(z.GetLong(ZDOVars.s_creator))
                    + " '" + z.GetString(ZDOVars.s_tag) + "' at " + z.GetPosition());
            foreach (Sim.Altar al in Sim.Altars)
                Console.WriteLine("altar " + al.Name + " at " + al.Position + " (" + al.Bowl.m_bossItems + " x "
                    + al.Bowl.m_bossItem.name + " for " + al.Bowl.m_bossPrefab.name + ")");
        }

        private static bool TryFloat(string s, out float f)
        {
            // The invariant culture makes "1.5" parse on any system locale, while "1,5" is
            // rejected.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }
    }
}
