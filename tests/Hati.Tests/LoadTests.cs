/*
 * Checks what the plugin sets up once Boot.Up has run. The boot log must show the patch summary,
 * and Jotunn's CreatureManager must hold the four wolf prefabs. The main wolf must have its
 * health, drops and cloned attacks, and ObjectDB must hold the binding item and the eye status
 * effect. The runtime components must sit on the ZNet object of the world.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsPatchesAndRegistersTheWolves()
        {
            Boot.Up();
            Assert.Contains("Patchs : ", Boot.BootLog);
            // The French summary must report zero failed patches. The number applied is left open.
            Assert.Contains(" appliqués, 0 en échec.", Boot.BootLog);
            Assert.True(HatiSpawner.HatiPrefab);
            foreach (var name in new[] { "Hati", "Hati_Skoll", "Hati_Managarmr", "Hati_Skuggi" })
                Assert.True(CreatureManager.Instance.GetCreaturePrefab(name), name);

            var hati = HatiSpawner.HatiPrefab.GetComponent<Humanoid>();
            Assert.Equal(1500f, hati.m_health);
            var drops = HatiSpawner.HatiPrefab.GetComponent<CharacterDrop>().m_drops;
            // The trophy drops exactly one, and the fangs drop between 6 and 10.
            Assert.Contains(drops, d => d.m_prefab.name == "TrophyHati" && d.m_amountMin == 1 && d.m_amountMax == 1);
            Assert.Contains(drops, d => d.m_prefab.name == "WolfFang" && d.m_amountMin == 6 && d.m_amountMax == 10);
            // Its attacks are the vanilla wolf's, cloned under its own names.
            Assert.NotEmpty(hati.m_defaultItems);
            Assert.All(hati.m_defaultItems, a => Assert.StartsWith("Hati_", a.name));
            Assert.True(ObjectDB.instance.GetItemPrefab(HatiItems.Gleipnir));
            // ObjectDB keys status effects by the stable hash of their name, so the lookup hashes
            // the string first.
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("SE_HatiEye".GetStableHashCode()));
        }

        [Fact]
        public void RuntimeComesWithTheWorld()
        {
            Boot.Up();
            var rt = HatiRuntime.Instance;
            Assert.NotNull(rt);
            // The runtime sits on ZNet's own game object, so it exists only while a world is
            // loaded.
            Assert.Same(ZNet.instance.gameObject, rt.gameObject);
            Assert.NotNull(rt.GetComponent<BloodMoon>());
            Assert.NotNull(rt.GetComponent<HatiMist>());
            Assert.NotNull(rt.GetComponent<HatiDome>());
            Assert.NotNull(rt.GetComponent<HatiWatchdog>());
        }
    }
}
