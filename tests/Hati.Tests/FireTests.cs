/*
 * Tests what Hati's howl does to fire. The helpers build campfires, credited to the local player
 * or left as world fires, and send the howl RPC straight to every peer as the wolf's controller
 * would. The tests then check which fires go out, that wild fires relight after WildFireSeconds
 * while the player's own fire waits for the use key, and that a lit torch is unequipped, locked
 * out and marked unless the Eye is worn. Every howl runs a fifth of a second of frames, so the RPC
 * is handled before anything is asserted.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class FireTests
    {
        // A campfire on the ground at (x, z); one built by the local player, or one the world placed.
        private static Fireplace Fire(float x, float z, bool byPlayer)
        {
            // The fire is set on the terrain height at (x, z).
            var pos = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), pos, Quaternion.identity);
            // Only a player-built fire gets a creator id; a fire without one counts as wild and
            // relights on its own.
            if (byPlayer) go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            return go.GetComponent<Fireplace>();
        }

        // Hati's howl as his controller sends it to every peer: the routed RPC, at full fire radius.
        private static void Howl(float x, float z, bool hot = false)
        {
            // The fields go in the order the howl handler reads them: no wolf id, the ground
            // point, the radius, a false flag, then the hot flag.
            var pkg = new ZPackage();
            pkg.Write(ZDOID.None);
            pkg.Write(new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z));
            pkg.Write(Cfg.FireRadius.Value);
            pkg.Write(false);
            pkg.Write(hot);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Howl, pkg);
            Host.Frames(0.2f);
        }

        private static ItemDrop.ItemData Torch() =>
            Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab && i.m_dropPrefab.name == "Torch");

        private static string L(string key) => Localization.instance.Localize(key);

        // The red cross on the grid slot the torch lies in, if it shows.
        private static bool CrossShown()
        {
            var grid = InventoryGui.instance.m_playerGrid;
            var torch = Torch();
            // The grid slot is found by which element's cell holds this exact torch item.
            var slot = grid.m_elements.Single(e => grid.GetInventory().GetItemAt(e.m_pos.x, e.m_pos.y) == torch);
            var cross = slot.m_go.transform.Find("Hati_TorchCross");
            // Find returns null when the cross was never added, and that tests false just like a
            // hidden cross.
            return cross && cross.gameObject.activeSelf;
        }

        [Fact]
        public void HowlSnuffsPlayerFiresWithinItsRadiusOnly()
        {
            Boot.Fresh();
            var near = Fire(0f, 10f, true);
            var far = Fire(0f, Cfg.FireRadius.Value + 5f, true);
            // The frames let both fires register before the first howl.
            Host.Frames(0.2f);

            // A howl with the fire trail puts out nothing.
            Howl(0f, 0f, hot: true);
            // The hot flag leaves a fire burning inside the radius.
            Assert.True(near.IsBurning());

            Howl(0f, 0f);
            Assert.False(near.IsBurning());
            Assert.False(near.m_enabledObject.activeSelf);
            // A snuffed fire's hover text gains the snuffed line, while the fire beyond the radius
            // keeps burning.
            Assert.Contains(L("$hati_snuffed_hover"), near.GetHoverText());
            Assert.True(far.IsBurning());
            Assert.True(far.m_enabledObject.activeSelf);
        }

        [Fact]
        public void WildFireComesBackAfterWildFireSecondsPlayerFireWaitsForTheUseKey()
        {
            Boot.Fresh();
            var wild = Fire(0f, 10f, false);
            var own = Fire(0f, 2f, true);
            Howl(0f, 0f);
            Assert.False(wild.IsBurning());
            Assert.False(own.IsBurning());

            float wait = Cfg.WildFireSeconds.Value;
            // The first skip stops five seconds short of WildFireSeconds, and the second goes five
            // seconds past it. For example, with 300 the skips reach 295 and then 305.
            Boot.Play($"skiptime {wait - 5f}", "wait 0.2");
            Assert.False(wild.IsBurning());
            Boot.Play("skiptime 10", "wait 0.2");
            Assert.True(wild.IsBurning());
            Assert.True(wild.m_enabledObject.activeSelf);
            Assert.False(own.IsBurning());
            // The player's own fire stays out and its hover text offers the relight hint instead.
            Assert.Contains(L("$hati_relight_hint"), own.GetHoverText());

            // The use key beside it relights it by hand.
            string shown = Boot.Play("key E", "wait 0.2");
            // The key press shows the relit message and lights both the fire and its visible flame
            // object.
            Assert.Contains(L("$hati_relit"), shown);
            Assert.True(own.IsBurning());
            Assert.True(own.m_enabledObject.activeSelf);
        }

        [Fact]
        public void TorchGoesOutAndCannotBeEquippedUntilTheLockEnds()
        {
            Boot.Fresh();
            Boot.Play("give Torch", "use Torch");
            Assert.True(Torch().m_equipped);

            // Out of reach, the torch burns on.
            Howl(0f, Cfg.FireRadius.Value + 5f);
            Assert.True(Torch().m_equipped);
            Assert.False(CrossShown());

            // The message count is taken first, so only messages shown after this howl are
            // searched.
            int from = MessageHud.instance.m_shown.Count;
            Howl(0f, 10f);
            Assert.False(Torch().m_equipped);
            Assert.Contains(MessageHud.instance.m_shown.Skip(from), m => m.Value == L("$hati_torch_out"));
            Assert.True(CrossShown());

            // Trying to equip during the lock is refused with the wait message and leaves the
            // torch unequipped.
            string refused = Boot.Play("use Torch");
            Assert.Contains(L("$hati_torch_wait"), refused);
            Assert.False(Torch().m_equipped);

            // Once TorchLockout seconds have passed, the torch equips again and the cross is
            // cleared.
            Boot.Play($"wait {Cfg.TorchLockout.Value}", "use Torch");
            Assert.True(Torch().m_equipped);
            Assert.False(CrossShown());
        }

        [Fact]
        public void EyeOfHatiKeepsTheTorchLit()
        {
            Boot.Fresh();
            Boot.Play("give HatiEye", "use HatiEye", "give Torch", "use Torch");
            Assert.True(HatiItems.HasEye(Player.m_localPlayer));
            var fire = Fire(0f, 10f, true);

            Howl(0f, 10f);
            Assert.True(Torch().m_equipped);
            // The Eye leaves no lock and no cross, while the same howl still puts out the nearby
            // fire.
            Assert.False(TorchUi.Locked);
            Assert.False(CrossShown());
            // The Eye spares the torch, not the fire.
            Assert.False(fire.IsBurning());
        }
    }
}
