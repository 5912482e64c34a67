// Working replacement of the SocialSystem mod's UI: the shared font, a party member's health bar, and the
// queue of party and friend invite prompts, held back while in combat.
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Core;
using UnityEngine;

namespace SocialSystem.UI
{
    public static class SocialUiFactory
    {
        public static readonly Font Font = new Font { name = "SocialSystemFont" };
    }

    public class HealthBar
    {
        public GameObject _root;
        public float Fill;

        public void Update(long playerId, SocialClient client)
        {
            MemberVitals vitals;
            Fill = client != null && client.TryGetVitals(playerId, out vitals) && vitals.MaxHealth > 0f ? vitals.Health / vitals.MaxHealth : 0f;
        }
    }

    public class SocialPrompts
    {
        public readonly Queue<string> Pending = new Queue<string>();
        public string Shown;

        public void Enqueue(string prompt)
        {
            Pending.Enqueue(prompt);
            if (CombatState.IsInCombat)
            {
                return;
            }

            ShowNextIfPossible();
        }

        public void Tick()
        {
            if (CombatState.IsInCombat)
            {
                return;
            }

            ShowNextIfPossible();
        }

        public void ShowNextIfPossible()
        {
            if (Shown != null || Pending.Count == 0 || CombatState.IsInCombat)
            {
                return;
            }

            Shown = Pending.Dequeue();
        }
    }
}
