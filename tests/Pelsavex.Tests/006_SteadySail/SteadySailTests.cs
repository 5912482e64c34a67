/*
 * Tests for the steady-sail plugin's ship and tame behaviour, each built on a hull, tames and
 * players placed around one fixed world spot. Each test makes its objects with the helpers below,
 * sets ship or AI fields by hand and calls a single game method directly or steps the engine. It
 * then checks the result, and Destroy restores the launcher player and removes what it made.
 * Settings a test switches are put back in a finally block, because all tests share the plugin's
 * static config. The local player is a static, so Dispose also hands it back if a test fails
 * before its own cleanup.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Pelsavex.SteadySail;
using SeneaLUI.Hud;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Pelsavex.Tests.SteadySail
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, so these tests never race each
    /// other over Player.m_localPlayer or the plugin settings.
    /// </summary>
    [Collection("Plugins")]
    public class SteadySailTests : IDisposable
    {
        /// <summary>
        /// World spot for every object in this class; the hull box is 1 high and centred here, so
        /// its deck top is at y 0.5.
        /// </summary>
        private static readonly Vector3 At = new Vector3(500f, 0f, 500f);

        /// <summary>
        /// Read when xUnit builds the class for a test, so it holds whatever local player was set
        /// before that test.
        /// </summary>
        private readonly Player _launcher = Player.m_localPlayer;

        /// <summary>A failed test still hands the local player back to the others.</summary>
        public void Dispose()
        {
            Player.m_localPlayer = _launcher;
        }

        /// <summary>A hull at At: a 4 x 1 x 10 box whose deck is at y 0.5.</summary>
        private static Ship MakeShip()
        {
            // The hull needs a network view, a body, a box collider for its shape and a WearNTear
            // for health.
            var go = new GameObject("VikingShip", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(WearNTear), typeof(Ship));
            go.transform.position = At;
            go.GetComponent<BoxCollider>().size = new Vector3(4f, 1f, 10f);
            var ship = go.GetComponent<Ship>();
            ship.m_floatCollider = go.GetComponent<BoxCollider>();
            // The engine steps once before the hull goes back to the test.
            Engine.Step();
            return ship;
        }

        private static Tameable MakeTame(string name, Type ai, Vector3 pos)
        {
            var go = new GameObject(name, typeof(ZNetView), typeof(Rigidbody), typeof(Character), ai, typeof(Tameable));
            go.transform.position = pos;
            var ch = go.GetComponent<Character>();
            // Only m_tamed and m_name are set; the behaviour under test works from these two
            // fields.
            ch.m_tamed = true;
            ch.m_name = name;
            return go.GetComponent<Tameable>();
        }

        private static Player MakeLocalPlayer(Vector3 pos)
        {
            var player = new GameObject("Viking", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            player.m_playerName = "Viking";
            player.transform.position = pos;
            // Replaces the static local player; callers must restore it through Destroy or
            // Dispose.
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>
        /// Holds the key for one engine step and then releases it for one step, so the press shows
        /// up as a single key-down.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step();
            Input.SetKey(key, false);
            Engine.Step();
        }

        /// <summary>
        /// The local player is restored first, so a failing destroy still leaves the static in the
        /// right state. Unity destroys objects at the end of the frame, so the final step makes the
        /// removals take effect before the next test.
        /// </summary>
        private static void Destroy(Player launcherPlayer, params Component[] parts)
        {
            Player.m_localPlayer = launcherPlayer;
            foreach (Component c in parts)
            {
                Object.Destroy(c.gameObject);
            }

            Engine.Step();
        }

        [Fact]
        public void Start_BindsEighteenSettingsAndPatches()
        {
            // BepInEx writes one "# Setting type" line per bound entry, so 18 such lines means 18
            // settings.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "pelsavex.SteadySail.cfg"));
            Assert.Equal(18, cfg.Split('\n').Count(l => l.StartsWith("# Setting type")));
            Assert.Contains("Settle seconds = 0.4", cfg);
            // Counts only methods whose patch info lists this plugin's GUID as an owner, so
            // patches from other plugins in the same process are left out.
            Assert.Equal(21, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)));
            Assert.Contains(PluginsFixture.Log, l => l.Contains("Sail settle, ship righting, and tames-on-deck are active."));
        }

        [Fact]
        public void SailSettle_DampsRollAndCapsRise_WhileSailMovesAndForSettleSeconds()
        {
            Ship ship = MakeShip();
            ship.m_hasSail = true;
            Rigidbody rb = ship.m_body;
            // Resets both velocities to the same values before each check, so every check starts
            // from identical motion.
            Action push = () => { rb.angularVelocity = new Vector3(2f, 1f, 0f); rb.linearVelocity = new Vector3(3f, 4f, 0f); };
            push();
            // Sail moving: angular x drops from 2 to 0.2, one tenth, while the yaw of 1 is kept;
            // upward speed is capped from 4 to 1.5 and the sideways 3 is kept.
            ship.m_sailWasInPosition = false;
            ship.CustomFixedUpdate(0.02f);
            Assert.Equal(new Vector3(0.2f, 1f, 0f), rb.angularVelocity);
            Assert.Equal(new Vector3(3f, 1.5f, 0f), rb.linearVelocity);

            // The sail is now in position, but the damping still holds inside the 0.4 settle
            // seconds after it stopped moving.
            ship.m_sailWasInPosition = true;
            push();
            ship.CustomFixedUpdate(0.02f);
            Assert.Equal(new Vector3(0.2f, 1f, 0f), rb.angularVelocity);

            // After 0.5 s, which is past the 0.4 settle time, the same push passes through
            // undamped.
            Engine.Run(0.5f);
            push();
            ship.CustomFixedUpdate(0.02f);
            Assert.Equal(new Vector3(2f, 1f, 0f), rb.angularVelocity);
            Assert.Equal(new Vector3(3f, 4f, 0f), rb.linearVelocity);
            Destroy(Player.m_localPlayer, ship);
        }

        [Fact]
        public void AutoRight_UprightsCapsizedShip_TiltedShipGetsPushedBack_OnlyOnOwner()
        {
            Ship ship = MakeShip();
            // A roll of 170° puts the deck's up vector below the horizon, and the 30° heading lets
            // the test check that righting keeps the yaw.
            ship.transform.rotation = Quaternion.Euler(0f, 30f, 170f);
            ship.m_speed = Ship.Speed.Full;
            // Session 2 is not this peer, so the non-owner must leave the ship upside down.
            ship.m_nview.GetZDO().m_owner = 2L;
            ship.CustomFixedUpdate(0.02f);
            Assert.True(ship.transform.up.y < 0f);

            // As owner: the ship ends level, keeps its 30° heading, sits 0.75 above At.y and is
            // set to Stop.
            ship.m_nview.GetZDO().m_owner = ZDOMan.GetSessionID();
            ship.CustomFixedUpdate(0.02f);
            Assert.Equal(1f, ship.transform.up.y, 3);
            Assert.Equal(30f, ship.transform.eulerAngles.y, 2);
            Assert.Equal(At.y + 0.75f, ship.transform.position.y, 3);
            Assert.Equal(Ship.Speed.Stop, ship.m_speed);

            // A 60° tilt is not a capsize. Spin along up × world-up turns the deck back toward
            // vertical, so a positive dot product means it is being pushed back.
            ship.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
            ship.CustomFixedUpdate(0.02f);
            Assert.True(Vector3.Dot(ship.m_body.angularVelocity, Vector3.Cross(ship.transform.up, Vector3.up)) > 0f);
            Destroy(Player.m_localPlayer, ship);
        }

        [Fact]
        public void UpsideDownDamage_IsSkipped_UnlessSwitchedOff()
        {
            Ship ship = MakeShip();
            // A pitch of 180° turns the hull fully over, and a dt of 1 s makes the health loss
            // easy to read.
            ship.transform.rotation = Quaternion.Euler(180f, 0f, 0f);
            WearNTear wear = ship.GetComponent<WearNTear>();
            ship.UpdateUpsideDmg(1f);
            Assert.Equal(100f, wear.m_health);
            Plugin.BlockUpsideDownDamage.Value = false;
            try
            {
                ship.UpdateUpsideDmg(1f);
                // With the block off, one second upside down costs 20 health (100 to 80).
                Assert.Equal(80f, wear.m_health);
            }
            finally
            {
                // Put back even if the assert throws, because other tests expect the block on.
                Plugin.BlockUpsideDownDamage.Value = true;
            }

            Destroy(Player.m_localPlayer, ship);
        }

        [Fact]
        public void RightWithE_AtHelmOrOnHull_InRange_ThroughRpcWhenOwnedElsewhere()
        {
            Player launcher = Player.m_localPlayer;
            Ship ship = MakeShip();
            var helm = new GameObject("helm", typeof(ShipControlls)).GetComponent<ShipControlls>();
            helm.m_ship = ship;
            // The player starts 20 units down the z axis, well past the hull's 5-unit half length.
            Player player = MakeLocalPlayer(At + new Vector3(0f, 0f, 20f));
            ship.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
            Assert.Contains("] Right the ship", helm.GetHoverText());

            // Out of range, the helm behaves as usual: the player takes control and the ship stays
            // capsized.
            Assert.True(helm.Interact(player, false, false));
            Assert.True(ship.transform.up.y < 0f);
            Assert.Same(player, helm.m_user);

            helm.m_user = null;
            // At 8 units the same interaction rights the ship, and nobody takes the helm.
            player.transform.position = At + new Vector3(0f, 0f, 8f);
            Assert.True(helm.Interact(player, false, false));
            Assert.Null(helm.m_user);
            Assert.Equal(1f, ship.transform.up.y, 3);
            Assert.Equal("Righting the ship", player.m_messages.Last());

            ship.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
            // When the ship is owned elsewhere, using the hull does not turn it locally. The test
            // then becomes the owner and invokes RightShipRpc, as the owning peer would receive
            // it.
            ship.m_nview.GetZDO().m_owner = 2L;
            player.Interact(ship.gameObject, false, false);
            Assert.True(ship.transform.up.y < 0f);
            ship.m_nview.GetZDO().m_owner = ZDOMan.GetSessionID();
            ship.m_nview.InvokeRPC(Plugin.RightShipRpc);
            Assert.Equal(1f, ship.transform.up.y, 3);
            Destroy(launcher, ship, helm, player);
        }

        [Fact]
        public void StandingOnShip_FindsHullWhoseShipSitsAboveTheGroundBody()
        {
            Ship ship = MakeShip();
            // The deck is only a child body of the hull. The lookup must climb from the
            // character's ground body to the Ship above it.
            var deck = new GameObject("deck", typeof(Rigidbody));
            deck.transform.SetParent(ship.transform);
            var ch = new GameObject("c", typeof(Character)).GetComponent<Character>();
            ch.m_lastGroundBody = deck.GetComponent<Rigidbody>();
            Assert.Same(ship, ch.GetStandingOnShip());
            Destroy(Player.m_localPlayer, ship, ch);
        }

        [Fact]
        public void HammerOnHull_AsksFirst_NoKeeps_YesRemoves()
        {
            Ship ship = MakeShip();
            // The Piece makes the hull removable with the hammer, and the camera 9 units behind it
            // gives the player an eye to aim from.
            ship.gameObject.AddComponent<Piece>();
            var cam = new GameObject("cam", typeof(GameCamera));
            cam.transform.position = At + new Vector3(0f, 0f, -9f);
            var popup = new GameObject("popup", typeof(UnifiedPopup));
            var player = new GameObject("builder", typeof(Player)).GetComponent<Player>();
            player.m_eye = cam.transform;

            // The first removal attempt returns false and opens a popup. "No" keeps the ship,
            // while "Yes" after a second attempt destroys it. These null checks use Unity's
            // overloaded == for destroyed objects.
            Assert.False(player.RemovePiece());
            Assert.True(UnifiedPopup.IsVisible());
            UnifiedPopup.Click(false);
            Assert.True(ship != null);

            player.RemovePiece();
            UnifiedPopup.Click(true);
            Assert.True(ship == null);
            Destroy(Player.m_localPlayer, cam.transform, popup.transform, player);
        }

        [Fact]
        public void TamesOnDeck_DoNotWanderWalkOffOrJump_WhileOffDeckTamesDo()
        {
            // StayNearby is turned off so that only the on-deck limits act on the wolf.
            Plugin.StayNearby.Value = false;
            Ship ship = MakeShip();
            // The wolf stands at deck height right over the hull centre.
            Tameable wolf = MakeTame("Wolf", typeof(MonsterAI), At + new Vector3(0f, 0.5f, 0f));
            var ai = wolf.m_monsterAI;
            try
            {
                // UpdateAI returns true and clears the move direction, and patrol is set, so the
                // wolf holds its spot on deck.
                ai.m_moveDir = Vector3.forward;
                Assert.True(ai.UpdateAI(0.02f));
                Assert.Equal(Vector3.zero, ai.m_moveDir);
                Assert.True(ai.m_patrol);

                // A target 10 units to the side is past the hull's 2-unit half width, so the move
                // is refused. A target at (1, 0.5, 3) lies within the deck and MoveTo proceeds.
                Assert.True(ai.MoveTo(0.02f, At + new Vector3(10f, 0f, 0f), 0.1f, false));
                Assert.Equal(Vector3.zero, ai.m_moveDir);
                Assert.False(ai.MoveTo(0.02f, At + new Vector3(1f, 0.5f, 3f), 0.1f, false));

                // On deck a jump adds no vertical speed; 30 units away from the hull the same jump
                // gives 10.
                wolf.m_character.Jump(false);
                Assert.Equal(0f, wolf.m_character.m_body.linearVelocity.y);
                wolf.transform.position = At + new Vector3(30f, 0f, 0f);
                wolf.m_character.Jump(false);
                Assert.Equal(10f, wolf.m_character.m_body.linearVelocity.y);
            }
            finally
            {
                Plugin.StayNearby.Value = true;
                Destroy(Player.m_localPlayer, ship, wolf);
            }
        }

        [Fact]
        public void StayNearby_KeepsWanderAndMovesWithinRange_DropsFarHunts()
        {
            Tameable wolf = MakeTame("Wolf", typeof(MonsterAI), At);
            var ai = wolf.m_monsterAI;
            // Even with the random-move centre 50 units off, the chosen target lands 0.4 to 3.5
            // units from the patrol point in the horizontal plane.
            ai.SetPatrolPoint(At);
            ai.RandomMovement(0.02f, At + new Vector3(50f, 0f, 0f), false);
            Assert.InRange(Vector3.Distance(new Vector3(ai.m_randomMoveTarget.x, 0f, ai.m_randomMoveTarget.z), At), 0.4f, 3.5f);

            // A run to 6 units is refused, while a target 2 units away is accepted and walked to
            // instead of run.
            Assert.True(ai.MoveTo(0.02f, At + new Vector3(6f, 0f, 0f), 0f, true));
            Assert.Equal(Vector3.zero, ai.m_moveDir);
            Assert.False(ai.MoveTo(0.02f, At + new Vector3(2f, 0f, 0f), 0f, true));
            Assert.False(wolf.m_character.m_run);

            // This path loops out 9 units away. MoveTo stops and empties the path rather than
            // following it.
            ai.m_path.AddRange(new[] { At + new Vector3(0f, 0f, 9f), At + new Vector3(2f, 0f, 9f), At + new Vector3(2f, 0f, 0f) });
            Assert.True(ai.MoveTo(0.02f, At + new Vector3(2f, 0f, 0f), 0f, false));
            Assert.Empty(ai.m_path);

            // Prey 10 units out is beyond the kept range, so one UpdateAI drops it as a target.
            var prey = new GameObject("prey", typeof(Character)).GetComponent<Character>();
            prey.transform.position = At + new Vector3(10f, 0f, 0f);
            ai.m_targetCreature = prey;
            ai.UpdateAI(0.02f);
            Assert.Null(ai.m_targetCreature);
            Destroy(Player.m_localPlayer, wolf, prey);
        }

        [Fact]
        public void UseOnTame_PetsInsteadOfCommanding_OncePerSecond()
        {
            Player launcher = Player.m_localPlayer;
            Player player = MakeLocalPlayer(At);
            Tameable wolf = MakeTame("Wolf", typeof(MonsterAI), At);
            // The last pet time is set 10 s in the past, so the once-per-second gate is open.
            wolf.m_lastPetTime = -10f;
            // Use pets the wolf: the time is stamped, no follow target is set and one love message
            // is shown. A second use at once returns false and adds no message.
            player.Interact(wolf.gameObject, false, false);
            Assert.Equal(Time.time, wolf.m_lastPetTime);
            Assert.Null(wolf.m_monsterAI.GetFollowTarget());
            Assert.Equal("Wolf $hud_tamelove", player.m_messages.Last());
            Assert.False(wolf.Interact(player, false, false));
            Assert.Single(player.m_messages);
            Destroy(launcher, player, wolf);
        }

        [Fact]
        public void FollowStayHotkey_TogglesFollowForAnimalsToo()
        {
            Player launcher = Player.m_localPlayer;
            Player player = MakeLocalPlayer(At);
            // An AnimalAI boar is not commandable, yet its hover text still offers the Follow /
            // Stay key.
            Tameable boar = MakeTame("Boar", typeof(AnimalAI), At + new Vector3(6f, 0f, 0f));
            Assert.False(boar.m_commandable);
            Assert.Contains("] Follow / Stay", boar.GetHoverText());
            player.m_hoveringCreature = boar.m_character;

            // Y stores the player's name under the follow key in the ZDO. The boar sits at +6 x
            // and the player at At, so its next AI step heads along −x.
            Press(KeyCode.Y);
            Assert.Equal("Boar $hud_tamefollow", player.m_messages.Last());
            Assert.Equal("Viking", boar.m_nview.GetZDO().GetString(ZDOVars.s_follow, ""));
            var ai = boar.GetComponent<AnimalAI>();
            ai.UpdateAI(0.02f);
            Assert.Equal(new Vector3(-1f, 0f, 0f), ai.m_moveDir);

            // A second press clears the follow key and reports stay.
            Press(KeyCode.Y);
            Assert.Equal("Boar $hud_tamestay", player.m_messages.Last());
            Assert.Equal("", boar.m_nview.GetZDO().GetString(ZDOVars.s_follow, ""));
            Destroy(launcher, player, boar);
        }

        [Fact]
        public void ShipTransferHotkey_MarkedTameBoardsWithYou_AndComesAshoreWhenYouLeave()
        {
            Player launcher = Player.m_localPlayer;
            Ship ship = MakeShip();
            Player player = MakeLocalPlayer(At + new Vector3(8f, 0f, 0f));
            Tameable wolf = MakeTame("Fenris", typeof(MonsterAI), At + new Vector3(10f, 0f, 0f));
            player.m_hoveringCreature = wolf.m_character;
            Assert.EndsWith("This one boards with you — climb aboard", wolf.GetHoverText());

            // U marks the wolf, and its hover text turns to a cancel prompt until it boards.
            Press(KeyCode.U);
            Assert.Equal("Tame: Fenris — will board when you climb aboard", Notices.Lines.Last());
            Assert.EndsWith("Cancel ship move", wolf.GetHoverText());
            // Putting the player on the deck and in the ship's player list triggers the boarding
            // within one second.
            player.transform.position = At + new Vector3(0f, 0.5f, -3f);
            ship.m_players.Add(player);
            Engine.Run(1f);
            Assert.Equal("Tame: Fenris — coming aboard", Notices.Lines.Last());
            Assert.Same(ship, wolf.m_character.GetStandingOnShip());

            // U on a tame already aboard marks it for shore. The next step after the player leaves
            // puts it ashore, and it follows the player.
            Press(KeyCode.U);
            Assert.Equal("Tame: Fenris — will come ashore when you leave", Notices.Lines.Last());
            ship.m_players.Remove(player);
            player.transform.position = At + new Vector3(9f, 0f, 0f);
            Engine.Step();
            Assert.Equal("Tame: Fenris — letting ashore", Notices.Lines.Last());
            Assert.Null(wolf.m_character.GetStandingOnShip());
            Assert.Same(player.gameObject, wolf.m_monsterAI.GetFollowTarget());
            Destroy(launcher, ship, player, wolf);
        }

        [Fact]
        public void AltUse_BoardsAtOnce_AndWithoutDeckSnapTheTameFollowsInstead()
        {
            Player launcher = Player.m_localPlayer;
            Ship ship = MakeShip();
            Player player = MakeLocalPlayer(At + new Vector3(0f, 0.5f, -3f));
            ship.m_players.Add(player);
            Tameable wolf = MakeTame("Geri", typeof(MonsterAI), At + new Vector3(10f, 0f, 0f));
            Tameable boar = MakeTame("Freki", typeof(MonsterAI), At + new Vector3(12f, 0f, 0f));
            Engine.Step();

            // The last Interact argument is true, which boards the tame at once instead of
            // waiting.
            player.Interact(wolf.gameObject, false, true);
            Assert.Equal("Tame: Geri — coming aboard", Notices.Lines.Last());
            Assert.Same(ship, wolf.m_character.GetStandingOnShip());

            // With DeckSnap off the boar is not moved onto the deck; it stays at +12 x and follows
            // the player instead.
            Plugin.DeckSnap.Value = false;
            try
            {
                player.Interact(boar.gameObject, false, true);
                Assert.Equal(At + new Vector3(12f, 0f, 0f), boar.transform.position);
                Assert.Same(player.gameObject, boar.m_monsterAI.GetFollowTarget());
            }
            finally
            {
                Plugin.DeckSnap.Value = true;
                Destroy(launcher, ship, player, wolf, boar);
            }
        }
    }
}
