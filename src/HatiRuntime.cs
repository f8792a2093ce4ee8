/*
 * Runs the server-side night cycle that decides when a wolf is sent to a player, and the
 * client-side handlers that spawn it and show warnings. Update drives everything. On the server it
 * calls ServerTick once per accumulated second. ServerTick loads HatiState, detects sleep, judges
 * the finished night, plans the next one, then runs either the Watcher flow or the random-attack
 * flow, plus the Sköll/Mánagarmr chain. Every send passes through SendSpawn, which allows only one
 * wolf in the world and one real Hati per cycle before it routes a Spawn RPC to the chosen client.
 * That client spawns the wolf and answers with an Outcome RPC, whose handler updates the persisted
 * state and broadcasts it back. Clients also report every 10 s whether they are in a base or an
 * interior.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hati;

/// La nuit : relevé des joueurs, et au plus une vraie venue de Hati par cycle.
public class HatiRuntime : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component. The
    /// static RPC handlers reach instance state through it and return early while it is null.
    /// </summary>
    public static HatiRuntime Instance;
    /// <summary>
    /// Read and cleared by ServerTick. When it is true at a tick during a running night, that night
    /// counts as slept.
    /// </summary>
    internal static bool SleptFlag;
    /// <summary>
    /// Starts far in the past so SecondsSinceDeath is large before any death. Update writes it on
    /// every frame the local player is dead, so it ends up holding the last dead frame rather than
    /// the moment of death.
    /// </summary>
    internal static float LastDeath = -9999f;
    /// <summary>
    /// Persisted world state, loaded lazily by ServerTick and only on the server. It stays null on
    /// pure clients, which is why the server-side handlers test it before use.
    /// </summary>
    private HatiState _state;
    /// <summary>
    /// Game clock value at the previous server tick, used to spot a forward jump of more than a
    /// tenth of a day.
    /// </summary>
    private double _lastTime;
    /// <summary>
    /// Current night id taken from Clock.NightId. The value -1 means no night is running, and a
    /// night is only judged or started when this id changes.
    /// </summary>
    private long _night = -1;
    /// <summary>
    /// This flag, _nightHadAttack and the two second counters below describe only the current
    /// night. StartNight zeroes them and JudgeNight reads them at dawn.
    /// </summary>
    private bool _nightSlept;
    private bool _nightHadAttack;
    /// <summary>
    /// Coverage is _onlineSeconds divided by _nightSeconds. For example, 300 s of night with
    /// players online for 240 s gives 80 %, which JudgeNight compares with MinOnlineCoverage.
    /// </summary>
    private float _nightSeconds;
    private float _onlineSeconds;
    /// <summary>
    /// In random mode, _attackPlanned holds the night's roll, _attackFake says whether the visit is
    /// observation only, and _attackAt is the night-progress fraction from which sending starts.
    /// _attackSent stays true once a real attack has gone or a fake plan has finished, so the plan
    /// is not retried.
    /// </summary>
    private bool _attackPlanned;
    private bool _attackSent;
    private bool _attackFake;
    private float _attackAt;
    /// <summary>
    /// Night-progress fraction for the single fake appearance in random mode. A negative value
    /// means none is planned or it has already been used.
    /// </summary>
    private float _omenAt = -1f;
    /// <summary>
    /// Night-progress fractions at which a distant howl is broadcast. Each entry is removed once it
    /// has fired.
    /// </summary>
    private readonly List<float> _howlOmens = new();
    /// <summary>
    /// Players whose client answered SpawnFailed tonight. TrySend and TrySendWatch skip them until
    /// the next night; TrySendWatch also clears the set when no candidate is left.
    /// </summary>
    private readonly HashSet<long> _failedTargets = new();
    /// <summary>
    /// Players already targeted this night by TrySend, so random mode never picks the same one
    /// twice in a night.
    /// </summary>
    private readonly HashSet<long> _visited = new();
    /// <summary>
    /// Names seen awake while someone else was in bed, and names seen in bed at least once tonight.
    /// TrackBeds fills both only when two or more players are online.
    /// </summary>
    private readonly HashSet<string> _awakeWhileOthersSlept = new();
    private readonly HashSet<string> _sleptTonight = new();
    /// <summary>
    /// Time.time at which each player got into bed. _inBedPrev makes a player who stays in bed
    /// across many ticks keep the first timestamp.
    /// </summary>
    private readonly Dictionary<string, float> _bedSince = new();
    private readonly HashSet<string> _inBedPrev = new();
    /// <summary>
    /// Accumulators for the periodic jobs: beds every 5 s, server every 1 s, biomes every 10 s,
    /// client report every 10 s and sky every 0.5 s.
    /// </summary>
    private float _bedTick;
    private float _serverTick;
    private float _biomeTick;
    private float _reportTick;
    private float _skyTick;
    /// <summary>
    /// Latest client report per peer uid. The first entry stored for a sender is what triggers the
    /// state and omen resync in RPC_Report.
    /// </summary>
    private readonly Dictionary<long, ClientReport> _reports = new();
    /// <summary>
    /// Reason text set by SendSpawn whenever it returns false. Callers log it, and TrySendWatch
    /// also tests its prefix.
    /// </summary>
    private string _lastRefusal = "";
    // Veilleur
    private bool _watchPending;
    private float _watchRetryAt;
    /// <summary>
    /// Seconds accumulated toward the 10 s RecallFarWatcher check.
    /// </summary>
    private float _watchCheck;
    /// <summary>
    /// Set when a real Watcher reports Spawned, and cleared at night start, at dawn and on a kill.
    /// It is broadcast as true only while a night is running.
    /// </summary>
    private bool _watcherHere;
    // État connu côté client
    internal static int KnownVeille, KnownTier, KnownGrudge;
    internal static float KnownChance;
    internal static bool KnownWatcherHere;
    // Chaîne
    private bool _skollSent, _manaSent;
    /// <summary>
    /// Earliest Time.time for the next chain send attempt, shared by Sköll and Mánagarmr. It is set
    /// 15 s after a try and 5 s after a SpawnFailed.
    /// </summary>
    private float _chainRetryAt;
    /// <summary>
    /// Day number that the chain send flags belong to. It starts at -1 so the first tick always
    /// runs the reset.
    /// </summary>
    private long _chainDay = -1;
    /// <summary>
    /// Players whose client failed a chain spawn today. The set is cleared on a new day, or when
    /// every online player has failed.
    /// </summary>
    private readonly HashSet<long> _failedChain = new();

    /// <summary>
    /// Seconds since the last frame on which the local player was dead. Before any death it is
    /// about 9999 plus the time since start.
    /// </summary>
    internal static float SecondsSinceDeath => Time.time - LastDeath;

    /// <summary>
    /// Registers the singleton and adds the companion components to the same GameObject, so they
    /// live and die with this runtime.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        // Attaché ici plutôt que dans Plugin : l'Awake du plugin tourne souvent avant la mise en place du jeu.
        gameObject.AddComponent<BloodMoon>();
        gameObject.AddComponent<HatiDaySky>();
        gameObject.AddComponent<HatiMist>();
        gameObject.AddComponent<HatiDome>();
        // Filet de sécurité, côté serveur comme côté joueur.
        gameObject.AddComponent<HatiWatchdog>();
    }

    /// <summary>
    /// Clears static client-side state so a later session does not start with values from the
    /// previous world.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        HatiSky.Forget();
        HatiFields.Clear();
        KnownVeille = 0; KnownChance = 0; KnownGrudge = 0; KnownWatcherHere = false;
        KnownRedSunDay = -1; KnownPaleDay = -1;
        _dayHowls.Clear();
    }

    /// <summary>
    /// Binds each route name to its handler. Every routed call is dispatched to the handler
    /// registered here on the receiving peer, so the handlers meant only for the server check
    /// IsServer themselves.
    /// </summary>
    internal static void RegisterRpcs(ZRoutedRpc r)
    {
        r.Register<ZPackage>(Rpc.Report, RPC_Report);
        r.Register<ZPackage>(Rpc.Outcome, RPC_Outcome);
        r.Register<ZPackage>(Rpc.Admin, RPC_Admin);
        r.Register<ZPackage>(Rpc.Spawn, RPC_Spawn);
        r.Register<ZPackage>(Rpc.State, RPC_State);
        r.Register<ZPackage>(Rpc.Omen, RPC_Omen);
        r.Register<ZPackage>(Rpc.Reply, RPC_Reply);
        r.Register<ZPackage>(Rpc.Howl, HatiFx.RPC_Howl);
        r.Register<ZPackage>(Rpc.Msg, HatiFx.RPC_Msg);
        r.Register<ZPackage>(Rpc.Fx, HatiFx.RPC_Fx);
        r.Register<ZPackage>(Rpc.Tell, HatiFx.RPC_Tell);
        r.Register<ZPackage>(Rpc.Warn, HatiFx.RPC_Warn);
        r.Register<ZPackage>(Rpc.HowlStart, HatiFx.RPC_HowlStart);
        r.Register<ZPackage>(Rpc.Vanish, HatiVanish.RPC_Vanish);
        r.Register<ZPackage>(Rpc.Field, HatiFields.RPC_Field);
        r.Register<ZPackage>(Rpc.TrueHit, HatiFields.RPC_TrueHit);
        r.Register<ZPackage>(Rpc.Step, HatiStep.RPC_Step);
    }

    /// <summary>
    /// False before ZNet exists, so static handlers that are called early do nothing.
    /// </summary>
    private static bool IsServer => ZNet.instance && ZNet.instance.IsServer();

    /// <summary>
    /// Runs on every peer. The server part and the local-player part are independent: a
    /// listen-server host runs both, a dedicated server runs only the first, and a client runs only
    /// the second.
    /// </summary>
    private void Update()
    {
        // Nothing runs until both the network and the environment manager exist.
        if (!ZNet.instance || !EnvMan.instance) return;

        if (IsServer)
        {
            // Time accumulates so that ServerTick receives the real elapsed seconds as dt (at
            // least 1), not a fixed 1.
            _serverTick += Time.deltaTime;
            if (_serverTick >= 1f) { ServerTick(_serverTick); _serverTick = 0f; }
        }

        HatiFields.Tick();

        if (Player.m_localPlayer)
        {
            // Written on every frame while the player is dead, so LastDeath keeps moving until
            // respawn.
            if (Player.m_localPlayer.IsDead()) LastDeath = Time.time;
            HatiItems.UpdateEyeLight(Player.m_localPlayer);
            HatiItems.UpdateSetBonus(Player.m_localPlayer);
            HatiStep.Tick(Player.m_localPlayer);
            _reportTick += Time.deltaTime;
            // Sends this client's base and interior flags to the server every 10 s.
            if (_reportTick >= 10f) { _reportTick = 0f; SendReport(); }

            _skyTick += Time.deltaTime;
            if (_skyTick >= 0.5f) { _skyTick = 0f; HatiSky.Tick(); }

            // Hurlements qui reviennent leur tour.
            for (var i = _dayHowls.Count - 1; i >= 0; i--)
                if (Time.time >= _dayHowls[i]) { _dayHowls.RemoveAt(i); HatiFx.DistantHowl(); }
        }
    }

    /// <summary>
    /// Order matters here. Sleep is detected before the night id is compared, so a skip that jumps
    /// past dawn is credited to the night being judged. The old night is judged before the new one
    /// starts. The chain runs by day as well, and only the night work follows the _night &lt; 0
    /// return.
    /// </summary>
    private void ServerTick(float dt)
    {
        if (_state == null)
        {
            // Loading happens on the first tick. If it still fails, the whole tick is skipped and
            // retried a second later. _lastTime is seeded so the first comparison is not read as a
            // jump.
            _state = HatiState.Load();
            if (_state == null) return;
            _lastTime = Clock.Now;
        }

        // Un saut en avant du temps (plus d'un dixième de jour) = quelqu'un a dormi.
        var now = Clock.Now;
        // Example: with a DayLength of 1800, an advance greater than 180 between two ticks counts
        // as sleep.
        var jumped = now - _lastTime > Clock.DayLength * 0.1;
        _lastTime = now;
        // The flag is cleared even when no night is running, so a sleep by day is not carried into
        // the next night.
        if (SleptFlag || jumped) { if (_night >= 0) _nightSlept = true; SleptFlag = false; }

        // Built once per tick and shared by every job below.
        var online = OnlinePlayers();

        _biomeTick += dt;
        // Biome tiers are sampled every 10 s, day or night.
        if (_biomeTick >= 10f) { _biomeTick = 0; TrackBiomes(online); }

        var night = Clock.NightId;
        // A change of night id ends the previous night (judged only if one was running). The new
        // night starts only if its id is non-negative, so a change to -1 at dawn judges the night
        // and stops there.
        if (night != _night)
        {
            if (_night >= 0) JudgeNight(_night);
            _night = night;
            if (night >= 0) StartNight(online);
        }

        // Called before the night-only return so that Sköll and Mánagarmr can be handled by day.
        ChainTick(online);

        // Everything below needs a running night.
        if (_night < 0) return;

        _nightSeconds += dt;
        // Online time only counts seconds with at least one player, which is what the coverage
        // test compares against.
        if (online.Count > 0) _onlineSeconds += dt;
        _bedTick += dt;
        if (_bedTick >= 5f) { _bedTick = 0; TrackBeds(online); }

        var progress = Clock.NightProgress;
        // Watcher mode replaces the random plan entirely. The random branch acts only while a plan
        // exists and no real attack is marked as sent.
        if (Cfg.Mode.Value == SpawnMode.Watcher) WatchTick(online, progress, dt);
        else if (_attackPlanned && !_attackSent)
        {
            // Past GiveUpAt the plan is dropped, and the Veille already gained stays as it is.
            if (progress > Cfg.GiveUpAt.Value)
            {
                _attackPlanned = false;
                Log.Info("Aucune cible valide cette nuit : attaque annulée, le risque reste acquis.");
            }
            // A fake sent ends the plan too; a real one is marked in TrySend, where SpawnFailed
            // can take the mark back.
            else if (progress >= _attackAt && TrySend(online, _attackFake) && _attackFake)
                _attackSent = true;
        }

        // Random mode only: one fake appearance at _omenAt. It is cleared before sending, so it is
        // tried once even if TrySend finds no target.
        if (Cfg.Mode.Value == SpawnMode.Random && _omenAt >= 0 && progress >= _omenAt)
        {
            _omenAt = -1;
            TrySend(online, true);
        }

        // Hurlements lointains : le seul avertissement qui reste de nuit.
        for (var i = _howlOmens.Count - 1; i >= 0; i--)
            if (progress >= _howlOmens[i])
            {
                // Each due howl is removed and broadcast to everyone as a bare "howl" omen, which
                // RPC_Omen plays without reading a day or quiet flag.
                _howlOmens.RemoveAt(i);
                var p = new ZPackage(); p.Write("howl");
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Omen, p);
            }
    }

    /// <summary>
    /// Resets all per-night bookkeeping and removes leftover wolves, then picks one of three plans:
    /// nothing while Mánagarmr is awaited, a Watcher in Watcher mode, or a rolled attack in random
    /// mode.
    /// </summary>
    private void StartNight(List<Online> online)
    {
        _nightSlept = false;
        _nightHadAttack = false;
        _nightSeconds = 0;
        _onlineSeconds = 0;
        _attackPlanned = false;
        _attackSent = false;
        _omenAt = -1;
        _howlOmens.Clear();
        _failedTargets.Clear();
        _visited.Clear();
        _awakeWhileOthersSlept.Clear();
        _sleptTonight.Clear();
        _bedSince.Clear();
        _inBedPrev.Clear();
        _watcherHere = false;
        // Receives the new night id, because ServerTick assigns _night before calling this method.
        PurgeStale(_night);

        // When disabled, the counters are still reset and stale wolves still removed, but no plan
        // is made and nothing is broadcast.
        if (!Cfg.Enabled.Value) return;

        // Tant que Mánagarmr l'attend, Hati ne vient pas (et cela compte comme parti dormir :
        // pas de Veille qui monte pendant que le joueur est en train de gagner).
        if (_state.ManaDay >= 0)
        {
            _watchPending = false;
            Log.Info($"Nuit {_night} : Mánagarmr est attendu (jour {_state.ManaDay}) : Hati ne vient pas.");
            // Broadcast with nightStart false, so clients show no risk message.
            BroadcastState(false);
            return;
        }

        var tier = Tiers.Current(_state.MaxBiomeTier);

        if (Cfg.Mode.Value == SpawnMode.Watcher)
        {
            // Mode principal : un Veilleur arrive dans la nuit et reste, l'agression se déclenche à proximité.
            _watchPending = true;
            // A retry time of 0 lets WatchTick send as soon as progress reaches WatchStart.
            _watchRetryAt = 0;
            // Hurlements lointains : annonce du danger, aucune position.
            if (_state.Veille >= 1)
                for (int h = UnityEngine.Random.Range(1, 4), i = 0; i < h; i++)
                    _howlOmens.Add(UnityEngine.Random.Range(0.05f, 0.95f));

            Log.Info($"Nuit {_night} : Veille {_state.Veille}, palier T{tier}, poste à {PostDistance(_state.Veille):0} m, " +
                     $"rayon d'agression {AggroRadius(_state.Veille):0} m, chance d'attaque {AttackChance(_state.Veille):0} % " +
                     $"-> le Veilleur arrive à {Cfg.WatchStart.Value:P0} de la nuit");
            BroadcastState(true);
            return;
        }

        // Example: with ChanceStep 10 and Veille 4 the chance is 40 %. The roll is uniform in [0,
        // 100), so an attack is planned when it lands under 40.
        var chance = Chance(_state.Veille);
        var roll = UnityEngine.Random.value * 100f;
        _attackPlanned = roll < chance;
        // Below the configured minimum tier, the planned visit is only a fake.
        _attackFake = tier < Cfg.AttackMinTier.Value;
        // Max keeps the range valid when WindowEnd is set below WindowStart; in that case
        // _attackAt equals WindowStart.
        _attackAt = UnityEngine.Random.Range(Cfg.WindowStart.Value, Mathf.Max(Cfg.WindowStart.Value, Cfg.WindowEnd.Value));

        // A fake omen is considered only on nights without a planned attack, and only once Veille
        // reaches OmenMinVeille.
        if (!_attackPlanned && _state.Veille >= Cfg.OmenMinVeille.Value && UnityEngine.Random.value * 100f < Cfg.OmenChance.Value)
            _omenAt = UnityEngine.Random.Range(0.1f, 0.8f);
        // One to three howls are queued, because the integer Random.Range excludes its upper bound
        // of 4.
        if (_state.Veille >= 1)
            for (int h = UnityEngine.Random.Range(1, 4), i = 0; i < h; i++)
                _howlOmens.Add(UnityEngine.Random.Range(0.05f, 0.95f));

        Log.Info($"Nuit {_night} : Veille {_state.Veille}, palier T{tier}, chance {chance:0.#} %, tirage {roll:0.#} -> " +
                 (_attackPlanned ? $"attaque à {_attackAt:P0} de la nuit{(_attackFake ? " (observation seule)" : "")}" : "rien") +
                 (_omenAt >= 0 ? $", fausse apparition à {_omenAt:P0}" : ""));
        // nightStart true lets random-mode clients show the risk message for this night.
        BroadcastState(true);
    }

    /// <summary>
    /// Runs at the first tick of a new night id. LastJudgedNight is persisted, so the same night is
    /// never judged twice, even after a reload. Sleeping resets Veille and Grudge. A night with no
    /// sleep and no attack raises Veille by one, but only when it was covered and Mánagarmr is not
    /// awaited.
    /// </summary>
    private void JudgeNight(long night)
    {
        if (_state.LastJudgedNight == night) return;
        _state.LastJudgedNight = night;

        // Example: with MinOnlineCoverage 0.5, 600 s of night and 320 s online, the night is
        // covered. A night of zero length is never covered.
        var covered = _nightSeconds > 0 && _onlineSeconds >= _nightSeconds * Cfg.MinOnlineCoverage.Value;
        if (_nightSlept)
        {
            _state.Veille = 0;
            _state.Grudge = 0;
        }
        else if (!_nightHadAttack)
        {
            // Une nuit jouée sans être réveillé : l'ennui attire quelque chose de plus mauvais.
            if (covered && _state.ManaDay < 0) _state.Veille++;
        }

        // Insomnia is judged before the single Save below, so both updates are stored together.
        JudgeInsomnia();

        Log.Info($"Aube de la nuit {night} : dormie={_nightSlept}, attaque={_nightHadAttack}, " +
                 $"couverture={(_nightSeconds > 0 ? _onlineSeconds / _nightSeconds : 0):P0} -> Veille {_state.Veille}, rancune {_state.Grudge}");
        _state.Save();
        // The watcher flag is cleared before the broadcast so clients stop showing it at dawn.
        _watcherHere = false;
        BroadcastState(false);
    }

    /// <summary>
    /// Linear in Veille and clamped to the range 0 to ChanceCap. A negative Veille gives 0.
    /// </summary>
    internal static float Chance(int veille) => Mathf.Clamp(Cfg.ChanceStep.Value * veille, 0f, Cfg.ChanceCap.Value);

    /// <summary>
    /// Picks one eligible online player by weighted draw and sends a real or fake Hati. It returns
    /// false without lasting side effects when a raid blocks it, a real wolf is already present,
    /// Mánagarmr is pending, no candidate exists, or SendSpawn refuses.
    /// </summary>
    private bool TrySend(List<Online> online, bool fake)
    {
        var candidates = new List<Online>();
        if (Cfg.BlockDuringRaids.Value && RaidActive()) return false;
        // Un seul loup du monde à la fois, et jamais deux fois dans la même nuit.
        if (AnyWolfAlive()) return false;
        if (_state.ManaDay >= 0) return false; // Mánagarmr l'attend
        foreach (var o in online)
        {
            // Players who already failed a spawn tonight or were already visited are skipped.
            if (_failedTargets.Contains(o.Uid) || _visited.Contains(o.Uid)) continue;
            if (Geo.InInterior(o.Pos)) continue;
            // A player is excluded by either the server's own interior check or the interior flag
            // from their latest client report.
            if (_reports.TryGetValue(o.Uid, out var r) && r.Interior) continue;
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(o.Pos) == Heightmap.Biome.DeepNorth) continue;
            candidates.Add(o);
        }

        // Base (réglage NoSpawn) : jamais visée en réel par Hati (Mánagarmr, lui, peut). Les présages restent inchangés.
        if (!fake && Cfg.BaseBehaviour.Value == BaseMode.NoSpawn)
            candidates = candidates.Where(o => !InBase(o)).ToList();

        // Tirage pondéré : le retard au coucher augmente le poids de la cible, une base le réduit.
        float Weight(Online o) => (InBase(o) ? 0.25f : 1f) * (1f + Cfg.InsomniaWeight.Value * _state.GetInsomnia(o.Name));

        if (candidates.Count == 0) return false;
        // Weight example: with InsomniaWeight 0.5 and insomnia 2, a player weighs 2.0 outside a
        // base and 0.5 inside one. With weights 2.0 and 1.0 (total 3.0), a draw of 2.4 drops to
        // 0.4 and then -0.6, so the second player is picked.
        var total = candidates.Sum(Weight);
        var pick = UnityEngine.Random.value * total;
        // Defaults to the last candidate in case rounding leaves pick slightly above zero after
        // the loop.
        var target = candidates[candidates.Count - 1];
        foreach (var o in candidates) { pick -= Weight(o); if (pick <= 0) { target = o; break; } }

        // Marks are set before SendSpawn and rolled back on refusal, so a refused send leaves the
        // player selectable again.
        _visited.Add(target.Uid);
        if (!fake) _attackSent = true;
        if (!SendSpawn(target.Uid, fake, online.Count, -1, false))
        {
            _visited.Remove(target.Uid);
            if (!fake) _attackSent = false;
            Log.Info("Envoi refusé : " + _lastRefusal);
            return false;
        }
        Log.Info($"{(fake ? "Fausse apparition" : "Attaque")} envoyée à {target.Name} (retard au coucher {_state.GetInsomnia(target.Name)}, poids {Weight(target):0.##} sur {total:0.##})");
        return true;
    }

    /// <summary>
    /// False for a player who has sent no report yet.
    /// </summary>
    private bool InBase(Online o) => _reports.TryGetValue(o.Uid, out var r) && r.InBase;

    // ------------------------------------------------------------------ état du monde

    private static void PurgeStale(long night)
    {
        // Sköll is stale when HatiController.InOvertime returns false. Mánagarmr is stale unless
        // it spawned on this night id. Hati is stale if its recorded night differs, or, with no
        // recorded night, if it is not in a travelling phase. Without a ZDO manager nothing is
        // done.
        if (ZDOMan.instance == null) return;
        var removed = 0;
        foreach (var prefab in HatiSpawner.Wolves())
            foreach (var z in WolfZdos(prefab))
            {
                // -1 when no spawn day was stored on the ZDO.
                var spawnDay = z.GetLong(K.SpawnDay, -1);
                var phase = (Phase)z.GetInt(K.Phase, 0);
                // Hunt, Howl and Swallow count as travelling phases, which protects an unrecorded
                // Hati from removal.
                var traveling = phase == Phase.Hunt || phase == Phase.Howl || phase == Phase.Swallow;
                bool stale;
                if (prefab == HatiSpawner.SkollPrefab)
                    stale = !HatiController.InOvertime(WolfKind.Skoll, spawnDay, traveling);
                else if (prefab == HatiSpawner.ManaPrefab)
                    stale = spawnDay != night;
                else
                    stale = (spawnDay >= 0 && spawnDay != night) || (spawnDay < 0 && !traveling);
                if (stale) { ZDOMan.instance.DestroyZDO(z); removed++; }
            }
        if (removed > 0) Log.Info($"{removed} loup(s) d'une venue précédente retiré(s) du monde.");
    }

    /// <summary>
    /// Collects every ZDO of one prefab with the iterative search, repeating the call until it
    /// returns true. The 100000-call cap ends the loop regardless. Null and invalid entries are
    /// dropped before returning.
    /// </summary>
    private static List<ZDO> WolfZdos(GameObject prefab)
    {
        var all = new List<ZDO>();
        if (ZDOMan.instance == null || !prefab) return all;
        int startId = 0, safety = 0;
        do
        {
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab.name, all, ref startId)) break;
        } while (++safety < 100000);
        all.RemoveAll(z => z == null || !z.IsValid());
        return all;
    }

    /// <summary>
    /// True if any non-fake ZDO exists for the wolf prefabs, optionally restricted to one kind.
    /// Fake wolves never count.
    /// </summary>
    private static bool AnyWolfAlive(WolfKind? only = null)
    {
        foreach (var prefab in HatiSpawner.Wolves())
        {
            if (only.HasValue && prefab != HatiSpawner.PrefabOf(only.Value)) continue;
            foreach (var z in WolfZdos(prefab))
                if (!z.GetBool(K.Fake, false)) return true;
        }
        return false;
    }

    /// <summary>
    /// Example: with AggroBase 10, AggroPerNight 4 and Veille 3 the radius is 22 m, capped at
    /// AggroMax. A negative Veille counts as 0.
    /// </summary>
    internal static float AggroRadius(int veille) => Mathf.Min(Cfg.AggroMax.Value, Cfg.AggroBase.Value + Cfg.AggroPerNight.Value * Mathf.Max(0, veille));
    /// <summary>
    /// Grows linearly with Veille, is clamped to the range 0 to AttackMax, and treats a negative
    /// Veille as 0.
    /// </summary>
    internal static float AttackChance(int veille) => Mathf.Clamp(Cfg.AttackBase.Value + Cfg.AttackPerNight.Value * Mathf.Max(0, veille), 0f, Cfg.AttackMax.Value);
    /// Distance du poste du Veilleur. Jamais moins que le rayon d'agression + 5 m :
    /// un poste plus proche donnerait un rayon effectif négatif et le joueur n'aurait aucune chance de le tuer.
    internal static float PostDistance(int veille) => Mathf.Max(Mathf.Max(Cfg.PostNear.Value, Cfg.PostFar.Value - Cfg.PostPerNight.Value * Mathf.Max(0, veille)), AggroRadius(veille) + 5f);

    /// <summary>
    /// Final gate and packet writer for every spawn. Sköll and Mánagarmr are always real and never
    /// watchers. Then come the prefab check, the one-wolf rule for real spawns, and the per-cycle
    /// lock for a real Hati. On refusal it sets _lastRefusal; true only means the RPC was sent.
    /// </summary>
    private bool SendSpawn(long uid, bool fake, int players, int tierOverride, bool forced, WolfKind kind = WolfKind.Hati, bool watch = false, float aggro = 0f, string mark = "")
    {
        // Sköll et Mánagarmr arrivent par leur propre chaîne : jamais en observation, jamais en fausse apparition.
        if (kind != WolfKind.Hati) { fake = false; watch = false; }
        if (!HatiSpawner.PrefabOf(kind))
        {
            _lastRefusal = "prefab introuvable.";
            return false;
        }
        if (!fake)
        {
            // Un seul loup du monde à la fois, quel qu'il soit, même loin de son point d'apparition.
            if (AnyWolfAlive())
            {
                _lastRefusal = "un loup (Hati, Sköll ou Mánagarmr) est déjà dans le monde.";
                return false;
            }
        }
        // The cycle lock is written and saved before the client answers. RPC_Outcome sets it back
        // to -9 on SpawnFailed so another attempt can happen in the same cycle. Forced admin
        // spawns pass through this lock too.
        if (!fake && kind == WolfKind.Hati)
        {
            // Verrou par cycle, enregistré dans l'état du monde : une seule vraie venue de Hati par cycle.
            var cycle = Clock.CycleId;
            if (_state.LastSpawnCycle == cycle)
            {
                _lastRefusal = "Hati est déjà venu cette nuit ; le prochain viendra à la tombée de la nuit (hati_unlock lève la limite).";
                return false;
            }
            _state.LastSpawnCycle = cycle;
            _state.Save();
        }
        // Any negative override means the current tier is used.
        var tier = tierOverride >= 0 ? tierOverride : Tiers.Current(_state.MaxBiomeTier);
        var pkg = new ZPackage();
        pkg.Write(tier);
        pkg.Write(fake);
        // Only Hati carries a grudge, capped at GrudgeMax; the other kinds get 0.
        pkg.Write(kind == WolfKind.Hati ? Mathf.Min(_state.Grudge, Cfg.GrudgeMax.Value) : 0);
        // At least 1, even if the online list was empty.
        pkg.Write(Mathf.Max(1, players));
        pkg.Write(forced);
        pkg.Write((int)kind);
        pkg.Write(watch);
        pkg.Write(aggro);
        pkg.Write(AttackChance(_state.Veille));
        pkg.Write(PostDistance(_state.Veille));
        // The field order must match the reads in RPC_Spawn exactly. The trailing mark is read
        // there only if bytes remain.
        pkg.Write(mark ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(uid, Rpc.Spawn, pkg);
        return true;
    }

    /// <summary>
    /// Writes the new values onto every real Hati ZDO and returns how many were changed. The veille
    /// admin command uses it so that a Watcher already present follows the new Veille.
    /// </summary>
    private int SetWatcherRadius(float r, float chance, float post)
    {
        var n = 0;
        foreach (var z in WolfZdos(HatiSpawner.HatiPrefab))
        {
            if (z.GetBool(K.Fake, false)) continue;
            z.Set(K.Aggro, r);
            z.Set(K.AttackChance, chance);
            z.Set(K.PostDist, post);
            n++;
        }
        return n;
    }

    /// Hati veille près d'un joueur toute la nuit. Si personne n'est là le soir, le Veilleur va chercher le premier arrivé.
    private void WatchTick(List<Online> online, float progress, float dt)
    {
        // Sends the Watcher once progress reaches WatchStart and before 85 % of the night, and
        // only if someone is online. The pending flag is cleared before the try and restored on
        // failure, with attempts spaced 20 s apart.
        if (_watchPending && progress >= Cfg.WatchStart.Value && progress < 0.85f && Time.time >= _watchRetryAt && online.Count > 0)
        {
            _watchRetryAt = Time.time + 20f;
            _watchPending = false;
            if (!TrySendWatch(online)) _watchPending = true;
        }
        // Filet : un Veilleur que l'on a laissé s'éloigner (joueurs partis loin) se reposte.
        _watchCheck += dt;
        // Every 10 s, checks whether a Watcher has been left far from all players.
        if (_watchCheck >= 10f) { _watchCheck = 0; RecallFarWatcher(online); }
    }

    /// <summary>
    /// Uses the same weighted draw as TrySend, but without the base factor and excluding players in
    /// bed. The return value tells WatchTick whether to stop trying tonight.
    /// </summary>
    private bool TrySendWatch(List<Online> online)
    {
        float Weight(Online o) => 1f + Cfg.InsomniaWeight.Value * _state.GetInsomnia(o.Name);
        var candidates = new List<Online>();
        foreach (var o in online)
        {
            if (o.InBed || _failedTargets.Contains(o.Uid) || Geo.InInterior(o.Pos)) continue;
            if (_reports.TryGetValue(o.Uid, out var r) && r.Interior) continue;
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(o.Pos) == Heightmap.Biome.DeepNorth) continue;
            candidates.Add(o);
        }
        // When nobody qualifies, the failed targets are forgotten so they can be tried again on
        // the next attempt.
        if (candidates.Count == 0) { _failedTargets.Clear(); return false; }
        var total = candidates.Sum(Weight);
        var pick = UnityEngine.Random.value * total;
        var target = candidates[candidates.Count - 1];
        foreach (var o in candidates) { pick -= Weight(o); if (pick <= 0) { target = o; break; } }
        // Reports success while Mánagarmr is awaited, so WatchTick stops retrying for this night.
        if (_state.ManaDay >= 0) return true; // Mánagarmr l'attend : Hati ne vient pas
        var radius = AggroRadius(_state.Veille);
        if (!SendSpawn(target.Uid, false, online.Count, -1, false, WolfKind.Hati, watch: true, aggro: radius))
        {
            Log.Info("Veilleur non envoyé : " + _lastRefusal);
            // A refusal because Hati already came this cycle returns true, so no retry follows.
            // Any other refusal returns false, and WatchTick tries again 20 s later.
            return _lastRefusal.StartsWith("Hati est déjà venu");
        }
        Log.Info($"Hati veille {target.Name} (rayon {radius:0} m)");
        return true;
    }

    /// Un Veilleur posté à plus de 120 m de tous les joueurs est retiré puis renvoyé.
    private void RecallFarWatcher(List<Online> online)
    {
        // Handles only non-fake Watchers in the Away or Watch phase that are more than 120 m
        // (flat) from every player. Each one is destroyed, the cycle lock is set to -9 so the
        // resend can pass SendSpawn, and a resend is scheduled 2 s later. With nobody online,
        // nothing is recalled.
        if (online.Count == 0) return;
        foreach (var z in WolfZdos(HatiSpawner.HatiPrefab))
        {
            var phase = (Phase)z.GetInt(K.Phase, 0);
            if (z.GetBool(K.Fake, false)) continue;
            if (phase != Phase.Away && phase != Phase.Watch) continue;
            var pos = z.GetPosition();
            if (online.Any(o => Geo.FlatDistance(o.Pos, pos) < 120f)) continue;
            ZDOMan.instance.DestroyZDO(z);
            _state.LastSpawnCycle = -9;
            Log.Info("Veilleur trop loin de tous les joueurs : il se reposte.");
            _watchPending = true;
            _watchRetryAt = Time.time + 2f;
        }
    }

    // ------------------------------------------------------------------ chaîne Sköll / Mánagarmr

    internal static float SkollChance(int pity) =>
        Mathf.Clamp(Cfg.SkollChanceBase.Value + Cfg.SkollChanceStep.Value * Mathf.Max(0, pity), 0f, 100f);
    /// <summary>
    /// Client-side days of the current red-sun and pale-sun omens, -1 when none. RPC_Omen sets
    /// them.
    /// </summary>
    internal static long KnownRedSunDay = -1, KnownPaleDay = -1;
    /// <summary>
    /// Static so the static RPC_Omen can queue Time.time deadlines. Update plays each one when it
    /// is due and removes it.
    /// </summary>
    private static readonly List<float> _dayHowls = new();

    /// <summary>
    /// Runs on every server tick, day or night, while both the plugin and the chain are enabled. On
    /// a new day it resets the per-day send flags. It then drives Sköll (omen, arrival window until
    /// 72 % of the day, deferral if missed) and Mánagarmr (one omen per stage on the days before,
    /// then arrival at dusk).
    /// </summary>
    private void ChainTick(List<Online> online)
    {
        if (!Cfg.ChainEnabled.Value || !Cfg.Enabled.Value) return;
        var day = Clock.DayNumber;
        var frac = Clock.DayFraction;

        if (day != _chainDay)
        {
            _chainDay = day;
            _skollSent = false; _manaSent = false; _failedChain.Clear();
        }

        // Sköll, s'il doit venir : l'aube rouge d'abord, puis il arrive vers midi.
        if (_state.SkollDay >= 0)
        {
            // Jour passé sans venue : Sköll est reporté.
            if (day > _state.SkollDay)
            {
                // Example: with SkollArriveAt 0.5, a missed Sköll seen at 0.3 of a later day is
                // set to today, and at 0.6 to tomorrow.
                _state.SkollDay = frac < Cfg.SkollArriveAt.Value ? day : day + 1;
                _state.Save();
                Log.Info($"Sköll reporté au jour {_state.SkollDay}.");
            }
            if (day == _state.SkollDay)
            {
                // SkollOmenDay is persisted, so the red dawn is announced once per day, even
                // across restarts.
                if (frac >= 0.25f && frac < 0.72f && _state.SkollOmenDay != day)
                {
                    _state.SkollOmenDay = day; _state.Save();
                    SendOmen("skoll_dawn", day, false);
                    Log.Info($"Aube rouge : Sköll viendra vers {Cfg.SkollArriveAt.Value:P0} du jour, il cherche {(_state.SkollMark.Length > 0 ? _state.SkollMark : "n'importe qui")}.");
                }
                // Tries from SkollArriveAt until 72 % of the day, at most every 15 s, and only
                // while someone is online.
                if (!_skollSent && frac >= Cfg.SkollArriveAt.Value && frac < 0.72f && Time.time >= _chainRetryAt && online.Count > 0)
                {
                    _chainRetryAt = Time.time + 15f;
                    TrySendChain(online, WolfKind.Skoll, _state.SkollMark);
                }
                // Personne n'a été trouvé avant la fin du jour : il revient le lendemain.
                if (frac >= 0.72f && !_skollSent)
                {
                    // A missed Sköll moves to the next day, and the current omen is ended quietly.
                    _state.SkollDay = day + 1; _state.Save();
                    SendOmen("skoll_end", -1, true);
                    Log.Info("Sköll n'a trouvé personne : il reviendra demain.");
                }
            }
        }

        // Mánagarmr, s'il doit venir : ses présages les jours d'avant, puis il arrive au crépuscule.
        if (_state.ManaDay >= 0)
        {
            var mFrac = Cfg.ManagarmrArriveAt.Value;
            if (day > _state.ManaDay && !AnyWolfAlive(WolfKind.Mana)) // jamais reporté pendant que Mánagarmr est là
            {
                // Same deferral pattern as Sköll. The omen key is reset so that the omens can show
                // again.
                _state.ManaDay = frac < mFrac ? day : day + 1;
                _state.ManaOmenKey = -1;
                _state.Save();
                Log.Info($"Mánagarmr reporté au crépuscule du jour {_state.ManaDay}.");
            }
            // left counts the days until arrival: 2 gives stage 1, 1 gives stage 2, and 0 gives
            // stage 3 before dusk. Example: ManaDay 12 on day 10 shows stage 1 between 35 % and 75
            // % of the day.
            var left = _state.ManaDay - day;
            if (left == 2 && frac >= 0.35f && frac < 0.75f) ManaOmen(day, 1, "mana_j1");
            if (left == 1 && frac >= 0.25f && frac < 0.75f) ManaOmen(day, 2, "mana_j2");
            if (left == 0 && frac >= 0.25f && frac < mFrac) ManaOmen(day, 3, "mana_j3");
            if (left == 0 && !_manaSent && frac >= mFrac && Time.time >= _chainRetryAt && online.Count > 0)
            {
                _chainRetryAt = Time.time + 15f;
                TrySendChain(online, WolfKind.Mana, _state.ManaMark);
            }
        }
    }

    /// Un présage de Mánagarmr n'est montré qu'une fois, même si le tick revient plusieurs fois dans la fenêtre.
    private void ManaOmen(long day, int stage, string key)
    {
        // The key combines day and stage, so day 12 stage 3 gives 123, and the same stage on
        // another day is a new key.
        var k = day * 10 + stage;
        if (_state.ManaOmenKey == k) return;
        _state.ManaOmenKey = k; _state.Save();
        SendOmen(key, day, false);
        Log.Info($"Présage de Mánagarmr ({stage}/3) : {key}.");
    }

    private static void SendOmen(string key, long day, bool quiet, long target = ZRoutedRpc.Everybody)
    {
        // Writes key, day and quiet in the order RPC_Omen reads them.
        var p = new ZPackage(); p.Write(key); p.Write(day); p.Write(quiet);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc.Omen, p);
    }

    /// Un joueur qui se connecte en cours de journée reçoit en silence les présages déjà visibles.
    private void SyncOmens(long target)
    {
        // Only the red dawn and the second Mánagarmr omen are resent; mana_j1 and mana_j3 are not.
        if (_state == null) return;
        var day = Clock.DayNumber;
        var frac = Clock.DayFraction;
        if (_state.SkollDay == day && _state.SkollOmenDay == day && frac >= 0.25f && frac < 0.75f)
            SendOmen("skoll_dawn", day, quiet: true, target);
        // Matches the period in which KnownPaleDay is set: the day before Mánagarmr, from a
        // quarter of the day onward.
        if (_state.ManaDay - 1 == day && frac >= 0.25f) SendOmen("mana_j2", day, quiet: true, target);
    }

    /// <summary>
    /// Uses the same eligibility as TrySend, but prefers the marked player when they qualify and
    /// otherwise picks uniformly at random. The sent flag is set before SendSpawn and cleared on
    /// refusal.
    /// </summary>
    private bool TrySendChain(List<Online> online, WolfKind kind, string mark)
    {
        if (AnyWolfAlive()) return false;
        var candidates = new List<Online>();
        foreach (var o in online)
        {
            if (_failedChain.Contains(o.Uid) || Geo.InInterior(o.Pos)) continue;
            if (_reports.TryGetValue(o.Uid, out var r) && r.Interior) continue;
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(o.Pos) == Heightmap.Biome.DeepNorth) continue;
            candidates.Add(o);
        }
        // When every online player has failed or is excluded, the failures are forgotten for the
        // next try.
        if (candidates.Count == 0) { _failedChain.Clear(); return false; }
        // FirstOrDefault on a list of structs returns an Online with Uid 0 when nobody matches,
        // which is how a miss is detected.
        var target = candidates.FirstOrDefault(o => o.Name == mark) is var hit && hit.Uid != 0 ? hit : candidates[UnityEngine.Random.Range(0, candidates.Count)];
        if (kind == WolfKind.Skoll) _skollSent = true; else _manaSent = true;
        if (!SendSpawn(target.Uid, false, online.Count, -1, false, kind, false, 0f, mark))
        {
            if (kind == WolfKind.Skoll) _skollSent = false; else _manaSent = false;
            Log.Info($"{kind} non envoyé : {_lastRefusal}");
            return false;
        }
        Log.Info($"{(kind == WolfKind.Skoll ? "Sköll" : "Mánagarmr")} envoyé à {target.Name}{(target.Name == mark ? " (celui qu'il cherche)" : (!string.IsNullOrEmpty(mark) ? $" ({mark} n'est pas dehors)" : ""))}.");
        return true;
    }

    /// <summary>
    /// Reports the first matching step: a pending Mánagarmr, then a pending Sköll, then the Sköll
    /// chance for the next Hati kill.
    /// </summary>
    private string ChainText()
    {
        if (!Cfg.ChainEnabled.Value) return "chaîne désactivée";
        if (_state.ManaDay >= 0) return $"Mánagarmr attendu au crépuscule du jour {_state.ManaDay} (aujourd'hui : {Clock.DayNumber}), il cherche {(_state.ManaMark.Length > 0 ? _state.ManaMark : "n'importe qui")}";
        if (_state.SkollDay >= 0) return $"Sköll attendu le jour {_state.SkollDay} (aujourd'hui : {Clock.DayNumber}) vers {Cfg.SkollArriveAt.Value:P0}, il cherche {(_state.SkollMark.Length > 0 ? _state.SkollMark : "n'importe qui")}";
        return $"prochaine victoire sur Hati : {SkollChance(_state.SkollPity):0} % que Sköll vienne ({_state.SkollPity} victoire(s) sans lui)";
    }

    /// Note le plus haut palier de biome atteint par un joueur en extérieur.
    private void TrackBiomes(List<Online> online)
    {
        // MaxBiomeTier only rises here, and it is saved at each increase.
        if (WorldGenerator.instance == null) return;
        foreach (var o in online)
        {
            if (Geo.InInterior(o.Pos)) continue;
            var t = Tiers.BiomeTier(WorldGenerator.instance.GetBiome(o.Pos));
            if (t > _state.MaxBiomeTier)
            {
                _state.MaxBiomeTier = t; _state.Save();
                Log.Info($"{o.Name} a atteint un biome de palier {t}.");
            }
        }
    }

    /// <summary>
    /// Runs every 5 s of night. A name gets a timestamp in _bedSince only on the move into bed, so
    /// the stored time is when the player lay down.
    /// </summary>
    private void TrackBeds(List<Online> online)
    {
        // Heure de coucher de chacun, et qui reste debout pendant que d'autres dorment.
        foreach (var o in online)
        {
            if (o.InBed && _inBedPrev.Add(o.Name)) _bedSince[o.Name] = Time.time;
            else if (!o.InBed) _inBedPrev.Remove(o.Name);
        }
        // With a single player there is nobody to compare against, so the awake and asleep sets
        // are not updated.
        if (online.Count < 2) return;
        var anyoneInBed = online.Any(o => o.InBed);
        foreach (var o in online)
        {
            if (o.InBed) _sleptTonight.Add(o.Name);
            else if (anyoneInBed) _awakeWhileOthersSlept.Add(o.Name);
        }
    }

    /// Le « retard au coucher » : depuis quelle heure ce joueur est-il allongé, comparé aux autres ?
    private void JudgeInsomnia()
    {
        // On a slept night with at least two recorded bed times, the player who lay down last
        // gains one and every other recorded sleeper loses one, never below 0. On an unslept
        // night, anyone seen in bed is reset to 0. Anyone awake while others slept and never in
        // bed gains one.
        var punished = new List<string>();
        if (_nightSlept)
        {
            if (_bedSince.Count >= 2)
            {
                // The latest bed time wins. Example: A lies down at 100 s and B at 160 s, so B
                // gains one and A drops one.
                var last = _bedSince.OrderByDescending(kv => kv.Value).First();
                var name = last.Key;
                foreach (var n in _bedSince.Keys.ToList())
                {
                    var v = _state.GetInsomnia(n);
                    _state.SetInsomnia(n, n == name ? v + 1 : Mathf.Max(0, v - 1));
                }
                punished.Add(name);
                Log.Info($"Dernier couché : {name} (retard {_state.GetInsomnia(name)}).");
            }
        }
        else
        {
            foreach (var s in _sleptTonight) _state.SetInsomnia(s, 0);
            foreach (var n in _awakeWhileOthersSlept)
                if (!_sleptTonight.Contains(n)) { _state.SetInsomnia(n, _state.GetInsomnia(n) + 1); punished.Add(n); }
        }
        foreach (var name in punished)
        {
            // Only punished players whose score has reached 2 get the message.
            if (_state.GetInsomnia(name) < 2) continue;
            var o = OnlinePlayers().FirstOrDefault(x => x.Name == name);
            // A default struct with Uid 0 means the player is no longer online.
            if (o.Uid == 0) continue; // hors ligne : la prochaine nuit
            var p = new ZPackage(); p.Write("$hati_msg_scent"); p.Write(Vector3.zero); p.Write(1e9f);
            ZRoutedRpc.instance.InvokeRoutedRPC(o.Uid, Rpc.Msg, p);
        }
    }

    /// <summary>
    /// Looks up the event check by reflection: a HaveActiveEvent method first, then the
    /// m_activeEvent field. Any exception counts as no raid.
    /// </summary>
    private static bool RaidActive()
    {
        try
        {
            var m = AccessTools.Method(typeof(RandEventSystem), "HaveActiveEvent");
            if (m != null) return (bool)m.Invoke(m.IsStatic ? null : RandEventSystem.instance, null);
            var f = AccessTools.Field(typeof(RandEventSystem), "m_activeEvent");
            return f != null && RandEventSystem.instance != null && f.GetValue(RandEventSystem.instance) != null;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------ rpc

    private void BroadcastState(bool nightStart, long target = 0, bool announce = false)
    {
        // The field order must match RPC_State. A target of 0 means everybody, and the watcher
        // flag is sent as true only during a night.
        if (_state == null) return;
        var pkg = new ZPackage();
        pkg.Write(_state.Veille);
        pkg.Write(Chance(_state.Veille));
        pkg.Write(Tiers.Current(_state.MaxBiomeTier));
        pkg.Write(Mathf.Min(_state.Grudge, Cfg.GrudgeMax.Value));
        pkg.Write(nightStart);
        pkg.Write(_watcherHere && _night >= 0);
        pkg.Write(announce); // arrivée réelle du Veilleur
        ZRoutedRpc.instance.InvokeRoutedRPC(target != 0 ? target : ZRoutedRpc.Everybody, Rpc.State, pkg);
    }

    /// <summary>
    /// Lists peers that are ready and have a character; InBed comes from the character ZDO. On a
    /// non-dedicated host, the local player is added with the server's own routed id.
    /// </summary>
    private static List<Online> OnlinePlayers()
    {
        var list = new List<Online>();
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) continue;
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            list.Add(new Online
            {
                Uid = peer.m_uid,
                Name = peer.m_playerName,
                Pos = peer.m_refPos,
                InBed = zdo != null && zdo.GetBool(K.InBed, false)
            });
        }
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
            list.Add(new Online
            {
                Uid = ZRoutedRpc.instance.m_id,
                Name = Player.m_localPlayer.GetPlayerName(),
                Pos = Player.m_localPlayer.transform.position,
                InBed = Player.m_localPlayer.InBed()
            });
        return list;
    }

    private static void RPC_Report(long sender, ZPackage pkg)
    {
        // Server only. Stores the sender's base and interior flags. The first report from a sender
        // also triggers a targeted state broadcast and a quiet omen resync.
        var hati = Instance;
        if (!hati || !IsServer) return;
        // La première fois qu'un joueur se signale, on lui renvoie l'état et les présages en cours.
        if (!hati._reports.ContainsKey(sender))
        {
            hati.BroadcastState(false, sender);
            hati.SyncOmens(sender);
        }
        hati._reports[sender] = new ClientReport
        {
            InBase = pkg.ReadBool(),
            Interior = pkg.ReadBool(),
            Time = Time.time
        };
    }

    private static void RPC_Outcome(long sender, ZPackage pkg)
    {
        var hati = Instance;
        // Server only, and only once state is loaded. The forced and killer fields are read only
        // if bytes remain. Sköll and Mánagarmr outcomes go to ChainOutcome.
        if (!hati || !IsServer || hati._state == null) return;

        var outcome = (Outcome)pkg.ReadInt();
        var fake = pkg.ReadBool();
        var kind = (WolfKind)pkg.ReadInt();
        var forced = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
        var killer = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
        var watcher = Cfg.Mode.Value == SpawnMode.Watcher;
        if (kind != WolfKind.Hati) { hati.ChainOutcome(sender, outcome, kind, forced, killer); return; }
        switch (outcome)
        {
            case Outcome.Spawned:
                // Announced once per Watcher arrival, guarded by _watcherHere.
                if (!fake && watcher && !hati._watcherHere) { hati._watcherHere = true; hati.BroadcastState(false, 0, true); }
                // Mode aléatoire : une vraie venue remet la Veille à zéro.
                if (!fake && !forced && !watcher)
                {
                    hati._nightHadAttack = true;
                    hati._state.Veille = 0;
                    hati._state.Save();
                    hati.BroadcastState(false);
                }
                break;
            case Outcome.SpawnFailed:
                // The failing sender is excluded from further picks tonight.
                hati._failedTargets.Add(sender);
                if (!fake)
                {
                    // Envoi vraiment annulé : on libère la venue prévue du cycle, pour que la suivante puisse avoir lieu ce soir.
                    hati._state.LastSpawnCycle = -9;
                    hati._state.Save();
                    // In Watcher mode, WatchTick retries; otherwise the random plan becomes
                    // sendable again.
                    if (watcher && !forced) hati._watchPending = true; else hati._attackSent = false;
                }
                break;
            case Outcome.Fled:
                // Fleeing raises Grudge by one, up to GrudgeMax, except on a night already slept.
                if (!hati._nightSlept) hati._state.Grudge = Mathf.Min(Cfg.GrudgeMax.Value, hati._state.Grudge + 1);
                hati._state.Save();
                break;
            case Outcome.Killed:
                hati._state.Grudge = 0;
                // A kill resets Grudge and may schedule Sköll. In Watcher mode it also zeroes
                // Veille and counts as the night's attack.
                hati.RollSkoll(killer);
                if (watcher)
                {
                    hati._state.Veille = 0;
                    hati._nightHadAttack = true;
                    hati._watcherHere = false;
                }
                hati._state.Save();
                hati.BroadcastState(false);
                break;
        }
        Log.Info($"Retour de {sender} : {outcome}{(fake ? " (fausse apparition)" : "")} -> Veille {hati._state.Veille}, rancune {hati._state.Grudge}");
    }

    /// Hati vaincu : Sköll peut venir chasser ce joueur avant Mánagarmr.
    private void RollSkoll(string killer)
    {
        // Skipped while any chain step is pending. Example: with SkollChanceBase 20, step 10 and
        // pity 2 the chance is 40 %. A roll of 35 schedules Sköll; a miss adds one to pity.
        if (!Cfg.ChainEnabled.Value || _state.SkollDay >= 0 || _state.ManaDay >= 0) return;
        var chance = SkollChance(_state.SkollPity);
        var roll = UnityEngine.Random.value * 100f;
        if (roll < chance)
        {
            var day = Clock.DayNumber;
            _state.SkollDay = Clock.DayFraction >= 0.5f ? day + 1 : day; // tué après-midi : il viendra le lendemain
            // The killer's name becomes the mark that TrySendChain prefers.
            _state.SkollMark = killer ?? "";
            _state.SkollOmenDay = -1;
            Log.Info($"Hati vaincu par {(string.IsNullOrEmpty(killer) ? "?" : killer)} : jet {roll:0} pour {chance:0} % -> Sköll viendra le jour {_state.SkollDay}.");
        }
        else
        {
            _state.SkollPity++;
            Log.Info($"Hati vaincu : jet {roll:0} pour {chance:0} % -> pas de Sköll (prochaine fois {SkollChance(_state.SkollPity):0} %).");
        }
    }

    private void ChainOutcome(long sender, Outcome outcome, WolfKind kind, bool forced, string killer)
    {
        // Handles results for Sköll and Mánagarmr, and always saves state at the end.
        var skoll = kind == WolfKind.Skoll;
        var who = skoll ? "Sköll" : "Mánagarmr";
        switch (outcome)
        {
            case Outcome.Spawned:
                // A real arrival clears Sköll's schedule and pity; forced admin spawns leave them
                // as they are.
                if (skoll && !forced) { _state.SkollPity = 0; _state.SkollDay = -1; }
                break;
            case Outcome.SpawnFailed:
                // Joueur parti dans une grotte entre-temps : la venue reviendra plus tard.
                _failedChain.Add(sender);
                if (skoll) _skollSent = false; else _manaSent = false;
                // A failed chain spawn is retried after 5 s instead of the usual 15 s.
                _chainRetryAt = Time.time + 5f;
                break;
            case Outcome.Fled:
                if (skoll)
                {
                    SendOmen("skoll_end", -1, true);
                }
                else if (!forced && _state.ManaDay >= 0)
                {
                    // Un chasseur n'abandonne pas : il revient le soir.
                    _state.ManaDay = Clock.DayFraction < Cfg.ManagarmrArriveAt.Value ? Clock.DayNumber : Clock.DayNumber + 1;
                    // The stage-3 key for the new day is set in advance, so ManaOmen does not
                    // repeat the dusk omen.
                    _state.ManaOmenKey = _state.ManaDay * 10 + 3;
                    _manaSent = false;
                    // Locks Hati out for the current cycle.
                    _state.LastSpawnCycle = Clock.CycleId; // compte comme la venue de la nuit
                }
                break;
            case Outcome.Killed:
                if (skoll)
                {
                    SendOmen("skoll_end", -1, true);
                    if (Cfg.ChainEnabled.Value)
                    {
                        // Example: on day 20 with ManagarmrDelayDays 3, Mánagarmr comes on day 23.
                        // The delay is never less than one day.
                        _state.ManaDay = Clock.DayNumber + Mathf.Max(1, Cfg.ManagarmrDelayDays.Value);
                        _state.ManaMark = killer ?? "";
                        _state.ManaOmenKey = -1;
                        _state.SkollDay = -1;
                        Log.Info($"Sköll vaincu par {(string.IsNullOrEmpty(killer) ? "?" : killer)} : Mánagarmr viendra au crépuscule du jour {_state.ManaDay}.");
                    }
                }
                else
                {
                    // Mánagarmr clôt la chaîne : retour au jeu normal.
                    _state.ManaDay = -1; _state.ManaMark = ""; _state.ManaOmenKey = -1;
                    // Mánagarmr's defeat resets pity and Grudge and takes the current cycle's Hati
                    // slot.
                    _state.SkollPity = 0; _state.Grudge = 0;
                    _state.LastSpawnCycle = Clock.CycleId;
                    SendOmen("mana_end", -1, true);
                    Log.Info($"Mánagarmr vaincu par {(string.IsNullOrEmpty(killer) ? "?" : killer)} : la chaîne repart de Hati.");
                }
                break;
        }
        _state.Save();
        Log.Info($"Retour de {sender} : {who} {outcome} -> {ChainText()}");
    }

    private static bool IsAdmin(long sender)
    {
        // Passes for the host itself, or for anyone when AllowClientCommands is on. Otherwise the
        // sender's host name must be on the server's admin list, and an unknown peer fails.
        if (sender == ZRoutedRpc.instance.m_id) return true;
        if (Cfg.AllowClientCommands.Value) return true;
        var peer = ZNet.instance.GetPeer(sender);
        var host = peer?.m_socket?.GetHostName();
        return !string.IsNullOrEmpty(host) && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, host);
    }

    private static void RPC_Admin(long sender, ZPackage pkg)
    {
        var hati = Instance;
        if (!hati || !IsServer) return;

        // Reads the command and its integer argument, checks state and admin rights, runs the
        // command, and always replies to the sender with text.
        var cmd = pkg.ReadString();
        var arg = pkg.ReadInt();
        string reply;

        if (hati._state == null) reply = "État du monde pas encore chargé.";
        else if (!IsAdmin(sender)) reply = "Commande réservée aux admins (ou AllowClientCommands = true).";
        else
            switch (cmd)
            {
                case "spawn":
                    // arg is a tier override, negative for the current tier. Forced spawns still
                    // go through the one-wolf and per-cycle checks.
                    reply = hati.SendSpawn(sender, false, OnlinePlayers().Count, arg, true)
                        ? $"Hati arrive (T{(arg >= 0 ? arg : Tiers.Current(hati._state.MaxBiomeTier))})."
                        : "Refusé : " + hati._lastRefusal;
                    break;
                case "skoll":
                    // Sköll is sent at the sender, with the sender's own name as the mark.
                    reply = hati.SendSpawn(sender, false, OnlinePlayers().Count, arg, true, WolfKind.Skoll, false, 0f, NameOf(sender))
                        ? "Sköll arrive." : "Refusé : " + hati._lastRefusal;
                    break;
                case "chain":
                    reply = hati.ChainCommand(sender, arg);
                    break;
                case "omen":
                    reply = hati.OmenCommand(arg);
                    break;
                case "watch":
                    reply = hati.SendSpawn(sender, false, OnlinePlayers().Count, -1, true, WolfKind.Hati, watch: true, aggro: AggroRadius(hati._state.Veille))
                        ? $"Le Veilleur se poste (rayon {AggroRadius(hati._state.Veille):0} m)."
                        : "Refusé : " + hati._lastRefusal;
                    break;
                case "unlock":
                    // Setting LastSpawnCycle to -9 lets SendSpawn accept another real Hati this
                    // cycle; -9 is the same reset value used elsewhere in this class.
                    hati._state.LastSpawnCycle = -9;
                    hati._state.Save();
                    reply = "Limite levée : un Hati peut revenir ce cycle.";
                    break;
                case "fake":
                    reply = hati.SendSpawn(sender, true, OnlinePlayers().Count, arg, true)
                        ? "Fausse apparition envoyée." : "Refusé : " + hati._lastRefusal;
                    break;
                case "veille":
                    // Negative values become 0. In Watcher mode, a Watcher already present takes
                    // the new values at once.
                    hati._state.Veille = Mathf.Max(0, arg);
                    hati._state.Save();
                    hati.BroadcastState(false);
                    if (Cfg.Mode.Value == SpawnMode.Watcher)
                    {
                        var n = hati.SetWatcherRadius(AggroRadius(hati._state.Veille), AttackChance(hati._state.Veille), PostDistance(hati._state.Veille));
                        reply = $"Veille = {hati._state.Veille} (poste à {PostDistance(hati._state.Veille):0} m, rayon d'agression {AggroRadius(hati._state.Veille):0} m, chance d'attaque {AttackChance(hati._state.Veille):0} %{(n > 0 ? ", appliqués au Veilleur présent" : "")}).";
                    }
                    else reply = $"Veille = {hati._state.Veille} (chance {Chance(hati._state.Veille):0.#} %).";
                    break;
                case "grudge":
                    hati._state.Grudge = Mathf.Clamp(arg, 0, Cfg.GrudgeMax.Value);
                    hati._state.Save();
                    reply = $"Rancune = {hati._state.Grudge}.";
                    break;
                case "tier":
                    // -1 returns to automatic tiers; values are clamped to the range -1 to 8.
                    Tiers.Override = Mathf.Clamp(arg, -1, 8);
                    reply = Tiers.Override < 0 ? "Palier automatique." : $"Palier forcé à T{Tiers.Override}.";
                    break;
                case "mana":
                    reply = hati.SendSpawn(sender, false, OnlinePlayers().Count, arg, true, WolfKind.Mana, false, 0f, NameOf(sender))
                        ? "Mánagarmr arrive." : "Refusé : " + hati._lastRefusal;
                    break;
                case "biome":
                    // Clamped to the range 0 to 7, and saved.
                    hati._state.MaxBiomeTier = Mathf.Clamp(arg, 0, 7);
                    hati._state.Save();
                    reply = $"Biome max = {hati._state.MaxBiomeTier}.";
                    break;
                default:
                    // Any unknown command returns the status line.
                    reply = hati.StatusText();
                    break;
            }

        var p = new ZPackage();
        p.Write(reply);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc.Reply, p);
    }

    /// <summary>
    /// Gives an empty string when the uid is not online, because the default struct's Name is null.
    /// </summary>
    private static string NameOf(long uid) =>
        OnlinePlayers().FirstOrDefault(o => o.Uid == uid).Name ?? "";

    private string ChainCommand(long sender, int arg)
    {
        var day = Clock.DayNumber;
        var frac = Clock.DayFraction;
        // The sender becomes the mark for whichever wolf is scheduled.
        var mark = NameOf(sender);
        // 0 = effacer, 1 = Sköll, 2 = Mánagarmr, 3 = Mánagarmr avec ses présages (pour tester)
        switch (arg)
        {
            case 0:
                _state.SkollDay = -1; _state.ManaDay = -1; _state.SkollPity = 0;
                _state.SkollMark = ""; _state.ManaMark = "";
                _state.SkollOmenDay = -1; _state.ManaOmenKey = -1;
                SendOmen("mana_end", -1, true); SendOmen("skoll_end", -1, true);
                break;
            case 1:
                _state.ManaDay = -1;
                // Avant l'heure d'arrivée : aujourd'hui, sinon demain.
                _state.SkollDay = frac < Cfg.SkollArriveAt.Value ? day : day + 1;
                _state.SkollMark = mark; _state.SkollOmenDay = -1;
                _skollSent = false;
                break;
            case 2:
            case 3:
                _state.SkollDay = -1;
                // Option 2 sets today if before ManagarmrArriveAt, otherwise tomorrow. Option 3
                // schedules at least one day ahead, as a Sköll kill does. Any other arg changes
                // nothing but still saves and returns the status, with usage text when negative.
                _state.ManaDay = arg == 2
                    ? (frac < Cfg.ManagarmrArriveAt.Value ? day : day + 1)
                    : day + Mathf.Max(1, Cfg.ManagarmrDelayDays.Value);
                _state.ManaMark = mark; _state.ManaOmenKey = -1;
                _manaSent = false;
                break;
        }
        _state.Save();
        return $"Chaîne : {ChainText()}{(arg < 0 ? " | hati_chain 0 = remise à zéro, 1 = Sköll au prochain midi, 2 = Mánagarmr au prochain crépuscule, 3 = Mánagarmr avec ses présages" : "")}";
    }

    /// Rejoue un présage pour tous les joueurs, ou les efface.
    private string OmenCommand(int arg)
    {
        // Stages 1 to 4 are broadcast loudly to everyone. Any other value ends both wolves' omens
        // quietly.
        var day = Clock.DayNumber;
        switch (arg)
        {
            case 1: SendOmen("skoll_dawn", day, false); return "Présage : soleil rouge (Sköll).";
            case 2: SendOmen("mana_j1", day, false); return "Présage : des loups hurlent en plein jour.";
            case 3: SendOmen("mana_j2", day, false); return "Présage : soleil et lune pâles ensemble.";
            case 4: SendOmen("mana_j3", day, false); return "Présage : Mánagarmr viendra au crépuscule.";
            default:
                SendOmen("skoll_end", -1, true); SendOmen("mana_end", -1, true);
                return "Présages effacés. (hati_omen 1 à 4 pour les voir)";
        }
    }

    private string StatusText()
    {
        // One line with everything the server knows, returned for unknown admin commands.
        var tier = Tiers.Current(_state.MaxBiomeTier);
        var mode = Cfg.Mode.Value == SpawnMode.Watcher
            ? $"Veilleur : poste {PostDistance(_state.Veille):0} m, rayon {AggroRadius(_state.Veille):0} m, attaque {AttackChance(_state.Veille):0} %"
            : $"aléatoire, chance {Chance(_state.Veille):0.#} %";
        return $"Veille {_state.Veille} | {mode} | déjà venu ce cycle : {(_state.LastSpawnCycle == Clock.CycleId ? "oui" : "non")} | palier T{tier} " +
               $"(boss {Tiers.BossTier()}, biome {_state.MaxBiomeTier}{(Tiers.Override >= 0 ? ", forcé" : "")}) | rancune {_state.Grudge} | " +
               (Clock.IsNight ? $"nuit {Clock.NightProgress:P0}" : "nuit non") +
               $" | attaque prévue {(_attackPlanned ? $"{_attackAt:P0}{(_attackSent ? " (envoyée)" : "")}" : "non")}" +
               $" | {ChainText()}" +
               $" | retard au coucher : {(_state.Insomnia.Count == 0 ? "personne" : string.Join(", ", _state.Insomnia.Select(s => $"{s.Name} {s.Value}")))}";
    }

    // ------------------------------------------------------------------ client -> serveur

    private static void SendReport()
    {
        // Client side: writes two booleans in the order RPC_Report reads them.
        var player = Player.m_localPlayer;
        if (!player || ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(Geo.InBase(player.transform.position));
        // Intérieur (donjon ou lieu fermé) : le joueur n'est pas une cible.
        pkg.Write(player.InInterior() || Geo.InInterior(player.transform.position));
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc.Report, pkg);
    }

    internal static void SendOutcome(Outcome o, bool fake, int kind = (int)WolfKind.Hati, bool forced = false, string killer = "")
    {
        // Always writes all five fields. RPC_Outcome still accepts packets without the last two.
        var pkg = new ZPackage();
        pkg.Write((int)o);
        pkg.Write(fake);
        pkg.Write(kind);
        pkg.Write(forced);
        pkg.Write(killer ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc.Outcome, pkg);
    }

    internal static void SendAdmin(string cmd, int arg)
    {
        // Sent to the server peer, which answers with a Reply RPC.
        var pkg = new ZPackage();
        pkg.Write(cmd);
        pkg.Write(arg);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc.Admin, pkg);
    }

    // ------------------------------------------------------------------ serveur -> clients

    private static void RPC_Spawn(long sender, ZPackage pkg)
    {
        // Runs on the targeted client. It reads the fields in SendSpawn's order, spawns, and
        // reports Spawned or SpawnFailed without a killer name.
        var tier = pkg.ReadInt();
        var fake = pkg.ReadBool();
        var grudge = pkg.ReadInt();
        var players = pkg.ReadInt();
        var forced = pkg.ReadBool();
        var kind = (WolfKind)pkg.ReadInt();
        var watch = pkg.ReadBool();
        var aggro = pkg.ReadSingle();
        var chance = pkg.ReadSingle();
        var post = pkg.ReadSingle();
        var mark = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
        var ok = HatiSpawner.Spawn(kind, tier, fake, grudge, players, forced, watch, aggro, chance, post, mark);
        SendOutcome(ok ? Outcome.Spawned : Outcome.SpawnFailed, fake, (int)kind, forced);
    }

    private static void RPC_State(long sender, ZPackage pkg)
    {
        // Updates the Known values on every peer, then shows at most one risk message to a local
        // player.
        KnownVeille = pkg.ReadInt();
        KnownChance = pkg.ReadSingle();
        KnownTier = pkg.ReadInt();
        KnownGrudge = pkg.ReadInt();
        var nightStart = pkg.ReadBool();
        KnownWatcherHere = pkg.ReadBool();
        var announce = pkg.ReadBool();
        if (!Player.m_localPlayer) return;
        // L'annonce du début de nuit ne concerne que le mode aléatoire ;
        // en mode Veilleur, seule son arrivée réelle est annoncée.
        string key;
        if (Cfg.Mode.Value == SpawnMode.Watcher)
        {
            if (!announce) return;
            // Watcher levels: Veille 5 or more gives level 3, 3 to 4 gives level 2, and anything
            // lower gives level 1.
            key = KnownVeille >= 5 ? "$hati_risk_3" : KnownVeille >= 3 ? "$hati_risk_2" : "$hati_risk_1";
        }
        else
        {
            if (!nightStart || KnownChance <= 0) return;
            // Random-mode levels: a chance of 75 or more gives level 3, 45 to 74 gives level 2,
            // and anything lower gives level 1. A zero chance shows nothing.
            key = KnownChance >= 75 ? "$hati_risk_3" : KnownChance >= 45 ? "$hati_risk_2" : "$hati_risk_1";
        }
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, key);
    }

    private static void RPC_Omen(long sender, ZPackage pkg)
    {
        var type = pkg.ReadString();
        // day and quiet are optional; the bare howl omen carries neither.
        var day = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : -1;
        var quiet = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
        if (type == "howl") { HatiFx.DistantHowl(); return; }
        // Quiet omens still update the Known days, but show no message.
        void Say(string k) { if (!quiet && Player.m_localPlayer) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, k); }
        switch (type)
        {
            case "skoll_dawn":
                KnownRedSunDay = day;
                Say("$hati_msg_skoll_omen");
                break;
            case "skoll_end": KnownRedSunDay = -1; break;
            case "mana_j1":
                Say("$hati_msg_mana_j1");
                // Trois hurlements lointains en plein jour.
                if (!quiet)
                {
                    // Pending howls are cleared first, so replays do not stack.
                    _dayHowls.Clear();
                    _dayHowls.Add(Time.time + 1.5f);
                    _dayHowls.Add(Time.time + UnityEngine.Random.Range(9f, 14f));
                    _dayHowls.Add(Time.time + UnityEngine.Random.Range(20f, 30f));
                }
                break;
            case "mana_j2": KnownPaleDay = day; Say("$hati_msg_mana_j2"); break;
            case "mana_j3":
                KnownPaleDay = -1; Say("$hati_msg_mana_j3");
                // Un dernier hurlement.
                if (!quiet) _dayHowls.Add(Time.time + 2f);
                break;
            case "mana_end": KnownPaleDay = -1; _dayHowls.Clear(); break;
        }
    }

    /// <summary>
    /// Prints the server's answer to an admin command.
    /// </summary>
    private static void RPC_Reply(long sender, ZPackage pkg) => Reply(pkg.ReadString());

    /// Une réponse de Hati, dans la console du joueur et le journal.
    internal static void Reply(string msg)
    {
        // Shown in the in-game console when it exists, and always written to the log.
        if (Console.instance) Console.instance.Print("[Hati] " + msg);
        Log.Info(msg);
    }

    /// <summary>
    /// A value type, so a lookup miss yields Uid 0 and Name null; callers test Uid == 0.
    /// </summary>
    private struct Online
    {
        public long Uid;
        public string Name;
        public Vector3 Pos;
        public bool InBed;
    }

    /// <summary>
    /// The latest report from a client, replaced whole on each RPC_Report.
    /// </summary>
    private struct ClientReport
    {
        public bool InBase;
        public bool Interior;
        public float Time;
    }
}
