/*
 * Checks the weather-wear plug-in from outside by reading the config file it wrote, finding its
 * Harmony postfix on WearNTear.IsWet, and running UpdateWear on new pieces under forced rain.
 * Piece builds a piece at a chosen height, optionally under a parent, and Wears reports whether
 * one tick lowered its health. Tests that change EnvMan.m_raining or the plug-in's settings put
 * them back in finally blocks, because every test in the "Plugins" collection shares one started
 * plug-in.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Pelsavex.NoWoodWaterDamage;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.NoWoodWaterDamage
{
    [Collection("Plugins")]
    public class NoWoodWaterDamageTests
    {
        /// <summary>
        /// The parent is what lets a test place wood under a Ship object.
        /// </summary>
        private static WearNTear Piece(WearNTear.MaterialType material, float y, Transform parent = null)
        {
            var piece = new GameObject("piece", typeof(WearNTear)).GetComponent<WearNTear>();
            piece.m_materialType = material;
            piece.transform.SetParent(parent);
            piece.transform.position = new Vector3(0f, y, 0f);
            return piece;
        }

        private static bool Wears(WearNTear piece)
        {
            // Health is read before the single UpdateWear(1f) tick, so any drop comes from that
            // tick alone.
            float before = piece.m_health;
            piece.UpdateWear(1f);
            Object.Destroy(piece.gameObject);
            return piece.m_health < before;
        }

        [Fact]
        public void Start_BindsSavesPatchesAndLogsMode()
        {
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "pelsavex.NoWoodWaterDamage.cfg"));
            // Both settings are expected to be on by default.
            Assert.Contains("PreventAllWeatherDamage = true", cfg);
            Assert.Contains("ProtectAtWaterline = true", cfg);
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "IsWet"));
            Assert.Contains(patches.Postfixes, p => p.owner == Plugin.PluginGuid);
            Assert.Contains(PluginsFixture.Log, l => l.Contains("fully immune to rain and weather damage everywhere"));
        }

        [Fact]
        public void WoodOffShips_KeepsDryEverywhere_StoneAndShipWoodStayWet()
        {
            // Forced rain lets the unpatched wear code run, so a piece that keeps its health shows
            // the postfix acting.
            EnvMan.m_raining = true;
            try
            {
                Assert.False(Wears(Piece(WearNTear.MaterialType.Wood, 50f)));
                Assert.False(Wears(Piece(WearNTear.MaterialType.HardWood, 50f)));
                Assert.False(Wears(Piece(WearNTear.MaterialType.TimberWood, 50f)));
                Assert.True(Wears(Piece(WearNTear.MaterialType.Stone, 50f)));
                var ship = new GameObject("ship", typeof(Ship));
                // The same wood under a Ship does wear, so ship pieces stay outside the
                // protection.
                Assert.True(Wears(Piece(WearNTear.MaterialType.Wood, 50f, ship.transform)));
                Object.Destroy(ship);
            }
            finally
            {
                EnvMan.m_raining = false;
            }
        }

        [Fact]
        public void WaterlineMode_ProtectsOnlyWithinMarginOfWater_AndBothOffProtectsNothing()
        {
            var water = new GameObject("water", typeof(WaterVolume)).GetComponent<WaterVolume>();
            water.m_waterLevel = 30f;
            EnvMan.m_raining = true;
            // With the global switch off, only the waterline rule is left.
            Plugin.PreventAllWeatherDamage.Value = false;
            try
            {
                // The water level is 30, so a piece at 32.5 is 2.5 above it and is kept dry, while
                // at 32.6 it is 2.6 above and wears; the margin ends between those values.
                Assert.False(Wears(Piece(WearNTear.MaterialType.Wood, 32.5f)));
                Assert.True(Wears(Piece(WearNTear.MaterialType.Wood, 32.6f)));
                Plugin.ProtectAtWaterline.Value = false;
                // With both settings off, even a piece below the water level wears.
                Assert.True(Wears(Piece(WearNTear.MaterialType.Wood, 20f)));
            }
            finally
            {
                // Later tests expect both defaults, so they are restored here.
                Plugin.PreventAllWeatherDamage.Value = true;
                Plugin.ProtectAtWaterline.Value = true;
                EnvMan.m_raining = false;
                Object.Destroy(water.gameObject);
            }
        }
    }
}
