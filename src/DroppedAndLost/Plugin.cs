/*
 * BepInEx entry point. Awake sets up logging, binds the config and applies every Harmony patch in
 * the assembly. Update drives the server-side rules from the main thread, and OnDestroy undoes the
 * patches and the config binding.
 */
using BepInEx;
using DroppedAndLost.Core;
using HarmonyLib;
using UnityEngine;

namespace DroppedAndLost
{
    [BepInPlugin("com.braderix.droppedandlost", "Dropped and Lost", "0.2.2")]
    public class DroppedAndLostPlugin : BaseUnityPlugin
    {
        internal static DroppedAndLostPlugin Instance { get; private set; }

        private Harmony _harmony;
        private float _tickTimer;

        private void Awake()
        {
            Instance = this;
            Log.Init(Logger);
            ServerConfig.Bind(Config);
            _harmony = new Harmony("com.braderix.droppedandlost");
            _harmony.PatchAll(typeof(DroppedAndLostPlugin).Assembly);
            Log.Info("Dropped and Lost 0.2.2 loaded (server-side rules; inactive on pure clients).");
        }

        // The altar catalog is built in 6 ms slices per frame; the other
        // pollers run every half second.
        private void Update()
        {
            // The config reload is polled every frame, on clients too, before the settings are
            // read below.
            ServerConfig.PollReload();
            // The altar catalog is built only on a server that enforces the player threshold;
            // BossBackstop waits for it to finish.
            if (ZNet.instance != null && ZNet.instance.IsServer() && ServerConfig.Current.MinPlayersForBoss > 1)
                BossAltars.Step(6);
            // Hot reload: re-apply the settings once, on the main thread.
            if (ServerConfig.TakeChanged()) OnSettingsChanged();
            // Unscaled time keeps the half-second cadence independent of the game's time scale.
            _tickTimer += Time.unscaledDeltaTime;
            if (_tickTimer < 0.5f) return;
            // Resetting to zero drops the overshoot, so ticks are at least 0.5 s apart and are
            // never caught up.
            _tickTimer = 0f;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            SpawnService.Tick();
            PortalRules.Tick();
            JoinMessage.Tick();
            BossAltars.Tick();
            BossBackstop.Tick();
            GraveHints.Tick();
            ModGate.Tick();
            PresenceNotices.Tick();
        }

        // Re-sends the global keys and location icons to every client after
        // the settings changed, and recomputes the local map state.
        private void OnSettingsChanged()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            AccessTools.Method(typeof(ZoneSystem), "SendGlobalKeys")
                .Invoke(ZoneSystem.instance, new object[] { 0L });
            AccessTools.Method(typeof(ZoneSystem), "SendLocationIcons")
                .Invoke(ZoneSystem.instance, new object[] { 0L });
            // The map state is recomputed only where a local player exists, which on a server
            // means the listen-server host.
            if (Game.instance != null && Minimap.instance != null 
                && Player.m_localPlayer != null)
                Game.UpdateNoMap();
        }

        private void OnDestroy()
        {
            // Only patches made under this plugin's Harmony id are removed.
            _harmony?.UnpatchAll(_harmony.Id);
            ServerConfig.Unbind();
        }
    }
}
