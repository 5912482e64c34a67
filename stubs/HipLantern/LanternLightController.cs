// Working replacement of the Hip Lantern mod's light controller: the worn lantern's lights and its switch effects.
using UnityEngine;

namespace HipLantern
{
    public class LanternLightController : MonoBehaviour
    {
        public Light m_mainLight;

        public Light m_spotLight;

        public LightFlicker m_mainLightFlicker;

        public LightLod m_mainLightLod;

        public Character m_character;

        public float m_intensity = 1f;

        public float m_range = 10f;

        /// <summary>The switch effect variant last played; -1 before any.</summary>
        public int m_lastSwitchEffect = -1;

        /// <summary>Each frame the lights take their base values while the wearer's lantern is lit, and go dark otherwise.</summary>
        public void Update()
        {
            ItemDrop.ItemData lantern = LanternItem.GetEquippedLantern(m_character as Player);
            float intensity = lantern != null && LanternItem.IsLightEnabled(lantern) ? m_intensity : 0f;
            foreach (Light light in new[] { m_mainLight, m_spotLight })
            {
                if (light != null)
                {
                    light.intensity = intensity;
                    light.range = m_range;
                }
            }

            if (m_mainLightFlicker != null)
            {
                m_mainLightFlicker.m_baseIntensity = intensity;
            }

            if (m_mainLightLod != null)
            {
                m_mainLightLod.m_baseRange = m_range;
                m_mainLightLod.m_lightDistance = m_range * 4f;
            }
        }

        public void EmitSwitchEffect(int variant)
        {
            m_lastSwitchEffect = variant;
        }

        /// <summary>Plays the switch effect on every controller of the player's lantern.</summary>
        public static void PublishSwitchEffect(Player player, int variant)
        {
            foreach (LanternLightController controller in FindObjectsOfType<LanternLightController>())
            {
                if (controller.m_character == player)
                {
                    controller.EmitSwitchEffect(variant);
                }
            }
        }
    }
}
