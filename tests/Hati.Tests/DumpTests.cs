/*
 * Checks that HatiDump.Write exports the wolf prefab only while DumpModel is on, and only once.
 * The first write creates wolf.json with bone and animator paths plus a fur PNG. After that, a
 * version stamp left in the dump folder blocks a second write even when the json has been deleted.
 * The folder is wiped first so that a stamp from an earlier run cannot block the first write.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class DumpTests
    {
        [Fact]
        public void DumpWritesTheWolfModelOncePerVersion()
        {
            Boot.Fresh();
            string dir = Path.Combine(Paths.ConfigPath, "Hati", "dump");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The wolf's default items are copied into a new list, which is passed as the attacks
            // to record.
            var attacks = new List<GameObject>(HatiSpawner.HatiPrefab.GetComponent<Humanoid>().m_defaultItems);
            try
            {
                Cfg.DumpModel.Value = false;
                HatiDump.Write(HatiSpawner.HatiPrefab, attacks);
                Assert.False(File.Exists(Path.Combine(dir, "wolf.json")));

                Cfg.DumpModel.Value = true;
                HatiDump.Write(HatiSpawner.HatiPrefab, attacks);
                string json = File.ReadAllText(Path.Combine(dir, "wolf.json"));
                Assert.Contains("\"name\":\"Pelvis\"", json);
                Assert.Contains("\"animatorPath\":\"Visual\"", json);
                var fur = new Texture2D(2, 2);
                // LoadImage returns true only when the bytes decode as an image, so this proves
                // the fur file is a readable texture.
                Assert.True(fur.LoadImage(File.ReadAllBytes(Path.Combine(dir, "wolf_fur.png"))));

                // The version stamp stops a second dump.
                File.Delete(Path.Combine(dir, "wolf.json"));
                HatiDump.Write(HatiSpawner.HatiPrefab, attacks);
                Assert.False(File.Exists(Path.Combine(dir, "wolf.json")));
            }
            finally { Cfg.DumpModel.Value = false; }
        }
    }
}
