/*
 * Drives the mod's console commands through Boot.Play and checks both the printed console lines
 * and the state each command changed. The commands covered are effect toggles, the saved Veille,
 * the tier override, rights for a remote player, and the wolf orders. Commands write to static
 * flags, config entries and the saved world state, all of which outlive a test, so each test
 * starts from Boot.Fresh and restores what it touched in finally. Expected text is matched as
 * printed, including the prefix that shows whose console the line came from.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class CommandTests
    {
        private static HatiState State => Boot.State;

        /// <summary>
        /// Distance on the ground plane only, so terrain height does not widen the spawn and
        /// nearest-wolf checks.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        private sealed class Socket : ISocket
        {
            /// <summary>
            /// A fixed host name lets the admin-list entry added in the rights test match this
            /// peer.
            /// </summary>
            public string GetHostName() => "bob-host";
        }

        [Fact]
        public void FxNothingTurnsEveryEffectOff()
        {
            Boot.Fresh();
            try
            {
                var printed = Boot.Play("hati_fx rien");
                Assert.Contains("[Console] Tous les effets visuels du mod coupés", printed);
                Assert.False(FxDebug.Sky || FxDebug.Dome || FxDebug.Disc || FxDebug.Mist || FxDebug.Eyes || FxDebug.Lights || FxDebug.Rings);
                // The shafts use an inverted flag, so "off" reads as true here while every other
                // effect reads false.
                Assert.True(FxDebug.ShaftsOff);
            }
            finally { Boot.Play("hati_fx tout"); }
        }

        [Fact]
        public void VeilleSetsTheWorldStateAndSavesIt()
        {
            Boot.Fresh();
            int old = State.Veille;
            try
            {
                var printed = Boot.Play("hati_veille 3");
                Assert.Contains("[Console] [Hati] Veille = 3 ", printed);
                Assert.Equal(3, State.Veille);
                // Load reads the state back from storage, so this proves the value was saved and
                // not only held in memory.
                Assert.Equal(3, HatiState.Load().Veille);
            }
            finally { Boot.Play("hati_veille " + old); }
        }

        [Fact]
        public void AdminOrderWithNoArgumentSendsMinusOne()
        {
            Boot.Fresh();
            try
            {
                Boot.Play("hati_tier 3");
                Assert.Equal(3, Tiers.Override);
                // With no argument the command passes -1, which the tier code takes as automatic
                // choice; the finally also resets it in case an assert fails first.
                Assert.Contains("[Console] [Hati] Palier automatique.", Boot.Play("hati_tier"));
                Assert.Equal(-1, Tiers.Override);
            }
            finally { Tiers.Override = -1; }
        }

        // A joined player's console line: the routed calls go out under his peer's id.
        [Fact]
        public void PlayerWithoutRightsIsRefusedUnlessListedOrAllowed()
        {
            Boot.Fresh();
            Boot.Play("join Bob");
            // Single requires Bob to be the only connected peer.
            var peer = ZNet.instance.m_peers.Single();
            var rpc = ZRoutedRpc.instance;
            // The host's routed id is saved; if it were not restored, every later routed call
            // would keep going out under Bob's id.
            long host = rpc.m_id;
            bool allow = Cfg.AllowClientCommands.Value;
            int old = State.Veille;
            try
            {
                Cfg.AllowClientCommands.Value = false;
                // Setting the routed id to the peer's uid makes the console line arrive as Bob's,
                // with neither admin rights nor client commands allowed.
                rpc.m_id = peer.m_uid;
                // Asking for old + 4 means a wrongly accepted order would show up as a changed
                // Veille.
                var printed = Boot.Play($"hati_veille {old + 4}");
                Assert.Contains("[Console @Bob] [Hati] Commande réservée aux admins (ou AllowClientCommands = true).", printed);
                Assert.Equal(old, State.Veille);

                // The socket's host name, once on the admin list, gives Bob admin rights, so the
                // same status command is now answered.
                peer.m_socket = new Socket();
                ZNet.instance.m_adminList.Add("bob-host");
                Assert.Contains("[Console @Bob] [Hati] Veille ", Boot.Play("hati_status"));

                // With the socket removed the admin route no longer applies, so this answer comes
                // only from AllowClientCommands.
                peer.m_socket = null;
                Cfg.AllowClientCommands.Value = true;
                Assert.Contains("[Console @Bob] [Hati] Veille ", Boot.Play("hati_status"));
            }
            finally
            {
                rpc.m_id = host;
                Cfg.AllowClientCommands.Value = allow;
            }
        }

        [Fact]
        public void SpawnBringsHatiNearThePlayer()
        {
            Boot.Fresh();
            // Clearing wolves first makes the Single calls below depend on this test's spawn
            // alone.
            Boot.ClearWolves(unlock: true);
            try
            {
                var printed = Boot.Play("hati_spawn");
                Assert.Contains("[Console] [Hati] Hati arrive (T", printed);
                var hati = HatiController.All.Single();
                Assert.Equal((int)WolfKind.Hati, hati.Kind);
                Assert.False(hati.Fake);
                // The wolf must land between SpawnMin and SpawnFallback on the ground plane, with
                // a metre of slack at each end.
                Assert.InRange(Flat(hati.transform.position, Player.m_localPlayer.transform.position), Cfg.SpawnMin.Value - 1f, Cfg.SpawnFallback.Value + 1f);
            }
            finally { Boot.ClearWolves(unlock: true); }
        }

        [Fact]
        public void WolfOrderGoesToTheNearestWolf()
        {
            Boot.Fresh();
            Boot.ClearWolves(unlock: true);
            try
            {
                // With no wolf present, the order is answered with a notice instead of being sent
                // anywhere.
                Assert.Contains("[Console] [Hati] Aucun loup présent.", Boot.Play("hati_leave"));
                Boot.Play("hati_spawn", "hati_fake");
                var real = HatiController.All.Single(h => !h.Fake);
                var fake = HatiController.All.Single(h => h.Fake);
                // Beyond the fake, out of its reach, so the fake is the nearer one.
                var at = fake.transform.position + (fake.transform.position - real.transform.position).normalized * (Cfg.StalkVanishDistance.Value + 5f);
                Assert.Contains("[Console] [Hati] Ordre « leave » donné à Hati (", Boot.Play(System.FormattableString.Invariant($"goto {at.x} {at.z}"), "hati_leave"));
                // Three seconds of frames let the ordered wolf leave before the checks.
                Host.Frames(3f);
                // A destroyed Unity object tests false, so the fake is gone and the real wolf
                // stays.
                Assert.False(fake);
                Assert.True(real);
            }
            finally { Boot.ClearWolves(unlock: true); }
        }

        [Fact]
        public void ProvokeGoesToTheWatcherPastANearerFake()
        {
            Boot.Fresh();
            Boot.ClearWolves(unlock: true);
            try
            {
                // At time of day 0.9 the watcher is posted, then a fake is added.
                Boot.Play("tod 0.9", "hati_watch", "hati_fake");
                var me = Player.m_localPlayer.transform.position;
                var watcher = HatiController.All.Single(h => !h.Fake);
                // Precondition: the fake is nearer to the player than the watcher, so the provoke
                // below must skip past it.
                Assert.True(Flat(HatiController.All.Single(h => h.Fake).transform.position, me) < Flat(watcher.transform.position, me));
                // The half-second wait gives the watcher time to answer with its roll.
                var printed = Boot.Play("hati_provoke", "wait 0.5");
                Assert.Contains("[Console] [Hati] Ordre « provoke » donné à Hati (", printed);
                Assert.Contains("Veilleur provoqué : jet", printed);
            }
            finally { Boot.ClearWolves(unlock: true); }
        }
    }
}
