/*
 * Tracks a pending move for each tamed pet between land and a ship, and carries it out. Each frame
 * the local player's tick reads the hotkey and marks the hovered pet in one of two pending sets.
 * It also watches the player's ship: gaining a ship starts a short delay after which marked pets
 * are asked to board, and losing it asks pets marked for the shore to disembark. Each request goes
 * by RPC to the pet's owner, which either warps the pet or records a timed entry and makes it
 * follow. The AI tick then clears that entry once the pet arrives or the time runs out.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Pelsavex.SteadySail
{
    // Moves tamed pets between the shore and the player's ship.
    // The hotkey marks the hovered pet: a pet on land boards when the player climbs
    // aboard, a pet on the ship comes ashore when the player leaves. Alt+use asks
    // for the same move right away. The pet's owner (host) decides via RPC and
    // either snaps the pet onto a free deck spot / off the hull, or has it follow
    // the player until the move is done or times out.
    internal static class TameShipXfer
    {
        /// <summary>
        /// Lifetime of a follow-based move. HandleRpc stores Time.time plus this as the entry's
        /// deadline, and both BlocksHold and Tick drop an entry once the current time is past it.
        /// </summary>
        private const float TimeoutSeconds = 120f;
        /// <summary>
        /// The ship the local player was on in the previous TickLocalPlayer call, or null when
        /// ashore. Comparing it with the current ship detects boarding and leaving.
        /// </summary>
        private static Ship LastShip;
        /// <summary>
        /// Set when the player gains a ship. Boarding of marked pets waits until Time.time reaches
        /// BoardAt, 0.7 s later, and is dropped if the player leaves first.
        /// </summary>
        private static Ship PendingBoard;
        private static float BoardAt;

        /// <summary>
        /// Active follow-based moves, keyed by the pet's Unity instance ID, which only has meaning
        /// inside this process. Entries are written only by HandleRpc, which runs its work only on
        /// the pet's owner.
        /// </summary>
        private static readonly Dictionary<int, Entry> ByCharacter = new Dictionary<int, Entry>(16);
        /// <summary>
        /// Pets warped onto the deck by a successful board snap. IsDocked reads this set, and a
        /// disembark request removes the pet from it.
        /// </summary>
        private static readonly HashSet<int> DockedOnDeck = new HashSet<int>();
        /// <summary>
        /// Pets marked with the hotkey while they are on a ship. ReleaseAshore consumes the whole
        /// set at once when the player leaves the ship.
        /// </summary>
        private static readonly HashSet<int> PendingAshore = new HashSet<int>();
        /// <summary>
        /// Pets marked with the hotkey while they are off a ship. After each boarding pass the set
        /// is cleared, whether or not each pet was close enough to be sent.
        /// </summary>
        private static readonly HashSet<int> PendingBoardPets = new HashSet<int>();
        /// <summary>
        /// Reusable scratch list shared by ReleaseAshore and TransferMarked. It is refilled
        /// before each use, so its contents only hold right after filling.
        /// </summary>
        private static readonly List<Tameable> MarkedPets = new List<Tameable>(8);
        /// <summary>
        /// Effect prefab names tried in order by Sparkle. Only the first one the scene can resolve
        /// is spawned.
        /// </summary>
        private static readonly string[] SparkPrefabs =
        {
            "vfx_Potion_health_medium",
            "fx_guardstone_permitted_add",
            "vfx_WishbonePing",
            "fx_DvergerMage_Support_start",
        };

        /// <summary>
        /// A pending move for one pet: its direction, the Time.time deadline after which it lapses,
        /// and the ZDOID of the player it follows.
        /// </summary>
        private struct Entry
        {
            public ShipXferMode Mode;
            public float Until;
            public ZDOID User;
        }

        /// <summary>
        /// Returns true while the character has an unexpired Board or Disembark entry. An expired
        /// entry is removed here as a side effect, so the first check after the deadline both
        /// cleans up and returns false.
        /// </summary>
        internal static bool BlocksHold(Character ch)
        {
            if (ch == null) return false;
            Entry entry;
            if (!ByCharacter.TryGetValue(ch.GetInstanceID(), out entry) || entry.Mode == ShipXferMode.None)
                return false;
            if (Time.time > entry.Until)
            {
                ByCharacter.Remove(ch.GetInstanceID());
                return false;
            }
            return entry.Mode == ShipXferMode.Disembark || entry.Mode == ShipXferMode.Board;
        }

        /// <summary>
        /// Picks the move the use action would request: Disembark if both pet and user are on a
        /// ship, Board if only the user is, otherwise nothing. The user also counts as aboard
        /// whenever Ship.GetLocalShip returns a ship. A user that is not a Player fails
        /// InTransferRange and yields false.
        /// </summary>
        internal static bool TryGetAltAction(Tameable tame, Humanoid user, out ShipXferMode mode)
        {
            mode = ShipXferMode.None;
            if (!Plugin.AltUseShipXfer.Value || tame == null || user == null || !tame.IsTamed())
                return false;
            Character pet = tame.m_character;
            if (pet == null || pet.IsPlayer()) return false;
            if (!InTransferRange(user as Player, tame)) return false;

            bool petAboard = TameDeck.OnShip(pet);
            bool userAboard = TameDeck.OnShip(user) || Ship.GetLocalShip() != null;
            if (petAboard && userAboard)
            {
                mode = ShipXferMode.Disembark;
                return true;
            }
            if (userAboard && !petAboard)
            {
                mode = ShipXferMode.Board;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the move over the pet's network view, registering the handler first so this client
        /// can serve the call too. The handler ignores the call unless it runs on the pet's owner.
        /// CancelTame uses mode None to clear a move.
        /// </summary>
        internal static void Request(Tameable tame, Humanoid user, ShipXferMode mode)
        {
            if (tame == null || user == null || tame.m_nview == null || !tame.m_nview.IsValid())
                return;
            EnsureRpc(tame);
            tame.m_nview.InvokeRPC(Plugin.ShipXferRpc, user.GetZDOID(), (int)mode);
        }

        /// <summary>
        /// Unregisters before registering so repeated calls from Request and ToggleHoverTame leave
        /// a single handler. The lambda captures this Tameable, so the handler always acts on the
        /// pet it was registered for and ignores the sender.
        /// </summary>
        internal static void EnsureRpc(Tameable tame)
        {
            ZNetView nview = tame != null ? tame.m_nview : null;
            if (nview == null || !nview.IsValid()) return;
            nview.Unregister(Plugin.ShipXferRpc);
            nview.Register<ZDOID, int>(Plugin.ShipXferRpc,
                (sender, userId, modeInt) => HandleRpc(tame, userId, modeInt));
        }

        /// <summary>
        /// Runs the move on the owner. None clears the entry and makes the pet stay. Disembark
        /// undocks the pet and may warp it off the hull, then always records an entry and follows
        /// the user. Board, for a pet not already aboard, tries a deck snap first and falls back to
        /// a timed entry plus follow. A missing user aborts every mode except None.
        /// </summary>
        internal static void HandleRpc(Tameable tame, ZDOID userId, int modeInt)
        {
            if (tame == null || tame.m_character == null) return;
            if (!tame.m_nview.IsOwner()) return;                // the pet's owner decides
            ShipXferMode mode = (ShipXferMode)modeInt;

            Character pet = tame.m_character;
            Player user = FindPlayer(userId);
            int key = pet.GetInstanceID();

            if (mode == ShipXferMode.None)
            {
                ByCharacter.Remove(key);
                StopXferFollow(tame);
                return;
            }
            // From here on, the user's Player must be loaded on this peer; FindPlayer returns null
            // if its object isn't in the scene.
            if (user == null) return;

            float until = Time.time + TimeoutSeconds;
            if (mode == ShipXferMode.Disembark)
            {
                SetDocked(pet, false);
                // The pet's own ship comes first; the user's ship covers a pet that TameDeck no
                // longer places on a hull.
                Ship ship = TameDeck.GetShip(pet) ?? TameDeck.GetShip(user);
                if (Plugin.DeckSnap.Value && ship != null)
                    SnapOffDeck(pet, user, ship);
                ByCharacter[key] = new Entry { Mode = ShipXferMode.Disembark, Until = until, User = userId };
                StartXferFollow(tame, user);
                return;
            }

            // A Board request for a pet that is already on a ship falls through and does nothing.
            if (mode == ShipXferMode.Board && !TameDeck.OnShip(pet))
            {
                bool userAboard = TameDeck.OnShip(user) || Ship.GetLocalShip() != null;
                // The ship lookup falls back from the user's hull to this peer's local ship, then
                // to any ship within the configured range. A snap needs both a ship and the user
                // counted aboard.
                Ship ship = TameDeck.GetShip(user) ?? Ship.GetLocalShip()
                    ?? TameDeck.FindNearby(user, Plugin.ShipXferRange.Value);
                // SnapOnDeck already sets the pet to stay, so a successful snap records no entry.
                // DockAfterBoard only marks the pet and plays the effect.
                if (Plugin.DeckSnap.Value && userAboard && ship != null && SnapOnDeck(pet, user, ship))
                {
                    DockAfterBoard(tame);
                    return;
                }
                ByCharacter[key] = new Entry { Mode = ShipXferMode.Board, Until = until, User = userId };
                StartXferFollow(tame, user);
            }
        }

        private static void StartXferFollow(Tameable tame, Player player)
        {
            TameFollow.SetFollow(tame, player);
        }

        private static void StopXferFollow(Tameable tame)
        {
            TameFollow.SetStay(tame);
        }

        internal static bool IsDocked(Character ch)
        {
            return ch != null && DockedOnDeck.Contains(ch.GetInstanceID());
        }

        private static void SetDocked(Character ch, bool on)
        {
            if (ch == null) return;
            int id = ch.GetInstanceID();
            if (on)
            {
                DockedOnDeck.Add(id);
                return;
            }
            DockedOnDeck.Remove(id);
        }

        /// <summary>
        /// Marks the pet as docked after a successful snap and plays the marker effect at its new
        /// position.
        /// </summary>
        private static void DockAfterBoard(Tameable tame)
        {
            if (tame == null || tame.m_character == null) return;
            SetDocked(tame.m_character, true);
            Sparkle(tame.m_character.transform.position, tame);
        }

        // Picks a free deck spot on a grid over the hull (at the player's deck height
        // when the player is aboard) nearest to the player and warps the pet there.
        private static bool SnapOnDeck(Character pet, Player player, Ship ship)
        {
            Vector3 up = ship.transform.up;
            Vector3 right = ship.transform.right;
            Vector3 forward = ship.transform.forward;
            Vector3 shipPos = ship.transform.position;
            Vector3 center = DeckCenter(ship);
            float half = DeckHalf(ship);
            // Clearance is the pet's radius plus a 0.35 margin; Occupied adds each other
            // character's radius to it. Lift puts the warp point above the hit surface by 12% of
            // the pet's height, at least 0.2.
            float clearance = pet.GetRadius() + 0.35f;
            float lift = Mathf.Max(0.2f, pet.GetHeight() * 0.12f);
            bool playerAboard = player != null && TameDeck.OnShip(player);
            // Height is measured along the ship's up axis from the ship's origin, so it stays
            // consistent when the hull tilts.
            float playerHeight = playerAboard ? Vector3.Dot(player.transform.position - shipPos, up) : 0f;

            int count = 0;
            // A 9×9 grid with steps of half/4 reaches ±half along right and forward, and the
            // centre cell is skipped. Example: half 3 gives a 0.75 step and offsets from -3 to 3.
            Vector3[] spots = new Vector3[81];
            float[] heights = new float[81];
            for (int ix = -4; ix <= 4; ix++)
            {
                for (int iz = -4; iz <= 4; iz++)
                {
                    if (ix == 0 && iz == 0) continue;
                    // Each ray starts 20 above the grid point along the ship's up and runs 32
                    // down, so it also reaches 12 below the centre.
                    Vector3 origin = center + right * ix * (half / 4f) + forward * iz * (half / 4f) + up * 20f;
                    RaycastHit[] hits = Physics.RaycastAll(origin, -up, 32f, -1, QueryTriggerInteraction.Ignore);
                    if (hits == null || hits.Length == 0) continue;
                    // RaycastAll returns hits in no set order; sorting by distance makes the loop
                    // keep the topmost valid surface in each column.
                    System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                    for (int i = 0; i < hits.Length; i++)
                    {
                        RaycastHit hit = hits[i];
                        if (!ValidDeckHit(hit, pet, player, ship, up)) continue;
                        float h = Vector3.Dot(hit.point - shipPos, up);
                        // With the player aboard, only surfaces from 0.45 below to 1 above the
                        // player's own height count, which keeps spots on the player's level.
                        if (playerAboard && (h < playerHeight - 0.45f || h > playerHeight + 1f)) continue;
                        if (count >= spots.Length) break;
                        spots[count] = hit.point;
                        heights[count] = h;
                        count++;
                        // Only the first valid hit in each column is kept.
                        break;
                    }
                }
            }
            if (count == 0) return false;

            // Without the player aboard, the median of the found heights serves as deck level, so
            // a few stray high or low hits don't move it. With the player aboard, the player's
            // height replaces it.
            float deckHeight = MedianHeight(heights, count);
            if (playerAboard) deckHeight = playerHeight;
            // The pet is placed nearest this anchor: the player when aboard, otherwise a point a
            // quarter of half forward of the centre.
            Vector3 anchor = playerAboard ? player.transform.position : center + forward * (half * 0.25f);

            bool found = false;
            float best = float.MinValue;
            Vector3 spot = anchor;
            for (int i = 0; i < count; i++)
            {
                // A spot is accepted only between 0.4 below and 0.85 above the deck level.
                if (heights[i] < deckHeight - 0.4f || heights[i] > deckHeight + 0.85f) continue;
                Vector3 candidate = spots[i] + up * lift;
                if (Occupied(candidate, pet, clearance, up) || BlockedByRig(candidate, pet, player, ship, up))
                    continue;
                // The score is the negative horizontal distance to the anchor, so the highest
                // score is the nearest free spot. On a tie, the earlier grid cell is kept.
                float score = -HorizontalDist(candidate, anchor, up);
                if (score > best)
                {
                    best = score;
                    spot = candidate;
                    found = true;
                }
            }
            if (!found) return false;

            Warp(pet, spot);
            // Clearing the remembered ground and attach bodies and pausing ground force for 1.5 s
            // stops the character from keeping references to the surface it left.
            pet.m_lastAttachBody = null;
            pet.m_lastGroundBody = null;
            pet.m_lastGroundCollider = null;
            pet.TimeoutGroundForce(1.5f);
            // The pet is told to stay so it remains on the chosen deck spot.
            TameFollow.SetStay(pet.GetComponent<Tameable>());
            return true;
        }

        /// <summary>
        /// Copies the first count heights and returns the upper median. For 1, 2, 5, 9 it returns
        /// index 2, which is 5. count must be at least 1.
        /// </summary>
        private static float MedianHeight(float[] heights, int count)
        {
            float[] sorted = new float[count];
            for (int i = 0; i < count; i++)
                sorted[i] = heights[i];
            System.Array.Sort(sorted);
            return sorted[count / 2];
        }

        private static Vector3 DeckCenter(Ship ship)
        {
            if (ship.m_floatCollider != null)
                return ship.m_floatCollider.bounds.center;
            return ship.transform.position;
        }

        /// <summary>
        /// Uses 70% of the smaller horizontal extent of the float collider's world-space bounds,
        /// never below 1.5, and 2.5 without a collider. Example: extents x 2 and z 6 give 1.4,
        /// which is raised to 1.5.
        /// </summary>
        private static float DeckHalf(Ship ship)
        {
            if (ship.m_floatCollider != null)
            {
                Vector3 extents = ship.m_floatCollider.bounds.extents;
                return Mathf.Max(1.5f, Mathf.Min(extents.x, extents.z) * 0.7f);
            }
            return 2.5f;
        }

        /// <summary>
        /// A spot counts as taken when another character's centre is horizontally closer than the
        /// two radii combined. Height is ignored, so a character on another level can also block
        /// it.
        /// </summary>
        private static bool Occupied(Vector3 pos, Character ignore, float radius, Vector3 up)
        {
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == ignore) continue;
                if (HorizontalDist(pos, c.transform.position, up) < radius + c.GetRadius())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Probes a 0.4-radius sphere 0.7 above the spot. A collider on this same ship whose name
        /// matches rigging blocks the spot; the pet's and player's own colliders are skipped.
        /// </summary>
        private static bool BlockedByRig(Vector3 pos, Character pet, Player player, Ship ship, Vector3 up)
        {
            foreach (Collider c in Physics.OverlapSphere(pos + up * 0.7f, 0.4f, -1, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                Transform t = c.transform;
                if (pet.transform != null && (t == pet.transform || t.IsChildOf(pet.transform)))
                    continue;
                if (player != null && player.transform != null
                    && (t == player.transform || t.IsChildOf(player.transform)))
                    continue;
                if (Hull.Find(c) == ship && IsMastOrPost(c.name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test on a collider name; an empty or null name never matches.
        /// </summary>
        private static bool IsMastOrPost(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("mast", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("sail", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("rig", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("ladder", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("post", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("pole", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("stay", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("spar", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A usable surface belongs to this ship and faces up within about 57° of the ship's up
        /// axis (dot product of at least 0.55). It must also not match rigging or be part of the
        /// pet or player.
        /// </summary>
        private static bool ValidDeckHit(RaycastHit hit, Character pet, Player player, Ship ship, Vector3 up)
        {
            if (hit.collider == null || Hull.Find(hit.collider) != ship) return false;
            if (Vector3.Dot(hit.normal, up) < 0.55f) return false;
            if (IsMastOrPost(hit.collider.name)) return false;
            Transform t = hit.collider.transform;
            if (pet.transform != null && (t == pet.transform || t.IsChildOf(pet.transform)))
                return false;
            if (player != null && player.transform != null
                && (t == player.transform || t.IsChildOf(player.transform)))
                return false;
            return true;
        }

        /// <summary>
        /// Removes the part of the difference along up, so the distance is measured in the deck
        /// plane.
        /// </summary>
        private static float HorizontalDist(Vector3 a, Vector3 b, Vector3 up)
        {
            Vector3 d = a - b;
            d -= Vector3.Dot(d, up) * up;
            return d.magnitude;
        }

        // Sets the pet down on land: beside the player when the player is ashore,
        // otherwise just past the hull on the player's side.
        private static bool SnapOffDeck(Character pet, Player player, Ship ship)
        {
            Vector3 target;
            if (player != null && !TameDeck.OnShip(player))
            {
                // With the player already ashore, the pet lands 1.2 units to the player's right.
                target = player.transform.position + player.transform.right * 1.2f;
            }
            else
            {
                Vector3 shipPos = ship.transform.position;
                // Otherwise the direction runs from the ship's origin toward the player, or toward
                // the pet when there is no player, flattened to horizontal.
                Vector3 dir = player != null
                    ? player.transform.position - shipPos
                    : pet.transform.position - shipPos;
                dir.y = 0f;
                // If the player stands almost at the origin, the direction behind the player is
                // used; if that is still near zero, the ship's right side is used.
                if (dir.sqrMagnitude < 0.05f && player != null)
                {
                    dir = -player.transform.forward;
                    dir.y = 0f;
                }
                if (dir.sqrMagnitude < 0.01f)
                    dir = ship.transform.right;
                dir.Normalize();
                float dist = 8f;
                if (ship.m_floatCollider != null)
                {
                    Vector3 extents = ship.m_floatCollider.bounds.extents;
                    // The drop point lies the larger horizontal extent plus 6 from the origin, or
                    // 8 without a collider. For example, extents 2 and 6 give 12.
                    dist = Mathf.Max(extents.x, extents.z) + 6f;
                }
                target = shipPos + dir * dist;
            }

            // When a zone system exists, the target's height is replaced by the solid ground
            // height there, then raised by 0.3.
            float ground = target.y;
            if (ZoneSystem.instance != null)
                ground = ZoneSystem.instance.GetSolidHeight(target);
            target.y = ground + 0.3f;
            Warp(pet, target);
            pet.m_lastGroundBody = null;
            pet.m_lastGroundCollider = null;
            return true;
        }

        /// <summary>
        /// Sets the transform, the rigidbody and the stored network position together and zeroes
        /// all motion, so they all agree on the new spot at once.
        /// </summary>
        private static void Warp(Character ch, Vector3 pos)
        {
            ch.transform.position = pos;
            Rigidbody body = ch.m_body;
            if (body != null)
            {
                body.position = pos;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            if (ch.m_nview != null && ch.m_nview.IsValid())
                ch.m_nview.GetZDO().SetPosition(pos);
        }

        /// <summary>
        /// Called from the AI update. Drops the entry once its deadline passes, once a disembarking
        /// pet is off the ship, or once a boarding pet is on one. While a boarding pet waits and
        /// its user is aboard, a MonsterAI pet is pointed back at the user, with its patrol point
        /// reset, whenever its follow target differs.
        /// </summary>
        internal static void Tick(BaseAI ai)
        {
            Character ch = ai != null ? ai.m_character : null;
            Entry entry;
            if (ch == null || !ByCharacter.TryGetValue(ch.GetInstanceID(), out entry)) return;

            if (Time.time > entry.Until)
            {
                ByCharacter.Remove(ch.GetInstanceID());
                return;
            }
            if (entry.Mode == ShipXferMode.Disembark && !TameDeck.OnShip(ch))
            {
                ByCharacter.Remove(ch.GetInstanceID());
                return;
            }
            if (entry.Mode == ShipXferMode.Board)
            {
                if (TameDeck.OnShip(ch))
                {
                    ByCharacter.Remove(ch.GetInstanceID());
                    return;
                }
                Player user = FindPlayer(entry.User);
                MonsterAI monster = ai as MonsterAI;
                if (user != null && monster != null && TameDeck.OnShip(user))
                {
                    GameObject follow = monster.GetFollowTarget();
                    if (follow == null || follow != user.gameObject)
                    {
                        monster.ResetPatrolPoint();
                        monster.SetFollowTarget(user.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Runs each frame for the local player, gated by the same setting as the use action. Both
        /// hotkeys are checked before the ship state is read.
        /// </summary>
        internal static void TickLocalPlayer(Player player)
        {
            if (!Plugin.AltUseShipXfer.Value || player == null) return;
            TryHotkey(player);
            TameFollow.TryHotkey(player);

            Ship ship = Ship.GetLocalShip() ?? TameDeck.GetShip(player);
            // A change from no ship to a ship starts the boarding timer; a change from a ship to
            // none releases pets marked for the shore at once.
            if (LastShip == null && ship != null)
            {
                PendingBoard = ship;
                BoardAt = Time.time + 0.7f;
            }
            else if (LastShip != null && ship == null)
            {
                PendingBoard = null;
                ReleaseAshore(player, LastShip);
            }

            if (PendingBoard != null && Time.time >= BoardAt)
            {
                Ship boarded = PendingBoard;
                PendingBoard = null;
                TransferMarked(player, boarded, ShipXferMode.Board);
                // All boarding marks are cleared after the pass, including pets that were out of
                // range and got no request.
                PendingBoardPets.Clear();
            }
            LastShip = ship;
        }

        private static void TryHotkey(Player local)
        {
            if (Plugin.ShipXferHotkey == null) return;
            KeyboardShortcut hotkey = Plugin.ShipXferHotkey.Value;
            if (hotkey.MainKey == KeyCode.None || !HotkeyFired(hotkey)) return;
            if (UiBlocked()) return;

            Tameable tame = FindHoverTame(local);
            if (tame == null || !tame.IsTamed() || tame.m_character == null) return;
            // A marked pet skips the range check, so it can always be unmarked; only a new mark
            // needs the pet in range.
            if (!IsMarked(tame.m_character) && !InTransferRange(local, tame))
            {
                SeneaLNotify.TameTransfer(local, tame.GetHoverName() + " — not within range");
                return;
            }
            ToggleHoverTame(local, tame);
        }

        /// <summary>
        /// Distance is horizontal, because the player's height is set to the pet's. 24 is used when
        /// the range setting is absent.
        /// </summary>
        internal static bool InTransferRange(Player player, Tameable tame)
        {
            if (player == null || tame == null || tame.m_character == null) return false;
            float range = Plugin.ShipXferRange != null ? Plugin.ShipXferRange.Value : 24f;
            Vector3 a = player.transform.position;
            Vector3 b = tame.m_character.transform.position;
            a.y = b.y;
            return Vector3.Distance(a, b) <= range;
        }

        /// <summary>
        /// A pet counts as marked if it waits in either pending set or has an active entry on this
        /// client.
        /// </summary>
        private static bool IsMarked(Character pet)
        {
            if (pet == null) return false;
            int id = pet.GetInstanceID();
            Entry entry;
            return PendingBoardPets.Contains(id) || PendingAshore.Contains(id)
                || (ByCharacter.TryGetValue(id, out entry) && entry.Mode != ShipXferMode.None);
        }

        /// <summary>
        /// The hotkey on a marked pet cancels the move. Otherwise a pet on a ship joins the ashore
        /// set and any other pet joins the board set. The handler is registered now, before the
        /// later request.
        /// </summary>
        private static void ToggleHoverTame(Player player, Tameable tame)
        {
            Character pet = tame.m_character;
            int id = pet.GetInstanceID();
            if (IsMarked(pet))
            {
                CancelTame(player, tame);
                return;
            }
            EnsureRpc(tame);
            if (TameDeck.OnShip(pet))
            {
                PendingAshore.Add(id);
                SeneaLNotify.TameTransfer(player, tame.GetHoverName() + " — will come ashore when you leave");
            }
            else
            {
                PendingBoardPets.Add(id);
                SeneaLNotify.TameTransfer(player, tame.GetHoverName() + " — will board when you climb aboard");
            }
            Sparkle(pet.transform.position, tame);
        }

        /// <summary>
        /// Clears every local record of the move and sends None, so the owner drops its entry and
        /// makes the pet stay.
        /// </summary>
        private static void CancelTame(Player player, Tameable tame)
        {
            int id = tame.m_character.GetInstanceID();
            PendingBoardPets.Remove(id);
            PendingAshore.Remove(id);
            ByCharacter.Remove(id);
            Request(tame, player, ShipXferMode.None);
            SeneaLNotify.TameTransfer(player, tame.GetHoverName() + " — cancelled");
        }

        /// <summary>
        /// Collects every loaded character whose ID is in the ashore set and sends each a Disembark
        /// request. The set is then emptied, so pets not loaded at that moment lose their mark.
        /// </summary>
        private static void ReleaseAshore(Player player, Ship ship)
        {
            if (PendingAshore.Count == 0) return;
            MarkedPets.Clear();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || !PendingAshore.Contains(c.GetInstanceID())) continue;
                Tameable tame = c.GetComponent<Tameable>();
                if (tame != null)
                    MarkedPets.Add(tame);
            }
            for (int i = 0; i < MarkedPets.Count; i++)
            {
                Tameable tame = MarkedPets[i];
                Request(tame, player, ShipXferMode.Disembark);
                MessageLocal(player, tame, ShipXferMode.Disembark);
            }
            PendingAshore.Clear();
        }

        /// <summary>
        /// Requests the given move for each pet CollectMarked accepts and announces each one to
        /// the player.
        /// </summary>
        private static void TransferMarked(Player player, Ship ship, ShipXferMode mode)
        {
            CollectMarked(player, ship, mode, MarkedPets);
            if (MarkedPets.Count == 0) return;
            for (int i = 0; i < MarkedPets.Count; i++)
            {
                Tameable tame = MarkedPets[i];
                if (tame == null) continue;
                Request(tame, player, mode);
                MessageLocal(player, tame, mode);
            }
        }

        /// <summary>
        /// Scans all loaded characters for tamed non-players that have a Tameable. For Disembark it
        /// takes pets aboard and in the ashore set. Otherwise it takes pets off a ship, in the
        /// board set and within transfer range. The list is cleared first.
        /// </summary>
        private static void CollectMarked(Player player, Ship ship, ShipXferMode mode, List<Tameable> into)
        {
            into.Clear();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                Tameable tame = c.GetComponent<Tameable>();
                if (tame == null) continue;
                int id = c.GetInstanceID();
                bool aboard = TameDeck.OnShip(c);
                if (mode == ShipXferMode.Disembark)
                {
                    if (aboard && PendingAshore.Contains(id))
                        into.Add(tame);
                }
                else if (!aboard && PendingBoardPets.Contains(id) && InTransferRange(player, tame))
                {
                    into.Add(tame);
                }
            }
        }

        /// <summary>
        /// True while the console, a focused chat box or the menu is open, so keys typed there
        /// don't trigger a move.
        /// </summary>
        internal static bool UiBlocked()
        {
            return Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Menu.IsVisible();
        }

        /// <summary>
        /// Prefers the hovered creature. Otherwise it looks for a Tameable on the hovered object
        /// and then on its parents, which covers a hover over a child collider of the pet.
        /// </summary>
        internal static Tameable FindHoverTame(Player player)
        {
            Character creature = player.GetHoverCreature();
            if (creature != null)
            {
                Tameable tame = creature.GetComponent<Tameable>();
                if (tame != null) return tame;
            }
            GameObject hover = player.GetHoverObject();
            if (hover == null) return null;
            Tameable direct = hover.GetComponent<Tameable>();
            if (direct != null) return direct;
            return hover.GetComponentInParent<Tameable>();
        }

        /// <summary>
        /// Accepts BepInEx's IsDown, or falls back to the main key pressed this frame with every
        /// modifier held, where ModHeld lets either side count. Extra held keys don't block the
        /// fallback.
        /// </summary>
        internal static bool HotkeyFired(KeyboardShortcut hotkey)
        {
            if (hotkey.IsDown()) return true;
            if (!Input.GetKeyDown(hotkey.MainKey)) return false;
            foreach (KeyCode mod in hotkey.Modifiers)
            {
                if (!ModHeld(mod)) return false;
            }
            return true;
        }

        // Either side of a modifier pair counts (AltGr counts as Alt).
        private static bool ModHeld(KeyCode mod)
        {
            if (mod == KeyCode.LeftAlt || mod == KeyCode.RightAlt || mod == KeyCode.AltGr)
                return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
            if (mod == KeyCode.LeftControl || mod == KeyCode.RightControl)
                return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (mod == KeyCode.LeftShift || mod == KeyCode.RightShift)
                return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            return Input.GetKey(mod);
        }

        /// <summary>
        /// Returns U when the setting is absent and "unbound" when no main key is set. Otherwise it
        /// shortens BepInEx's key names, so a shortcut containing LeftShift shows Shift.
        /// </summary>
        internal static string HotkeyLabel()
        {
            if (Plugin.ShipXferHotkey == null) return "U";
            KeyboardShortcut hotkey = Plugin.ShipXferHotkey.Value;
            if (hotkey.MainKey == KeyCode.None) return "unbound";
            return hotkey.ToString()
                .Replace("LeftControl", "Ctrl")
                .Replace("RightControl", "RCtrl")
                .Replace("LeftShift", "Shift")
                .Replace("RightShift", "RShift")
                .Replace("LeftAlt", "Alt")
                .Replace("RightAlt", "RAlt");
        }

        /// <summary>
        /// Returns null, meaning no hint, when the feature is off, the target isn't tamed, or an
        /// unmarked pet is out of range of a Player user. A marked pet always gets its cancel hint.
        /// Each hint starts with a newline so it appears under the existing hover text.
        /// </summary>
        internal static string HoverHint(Tameable tame, Humanoid user)
        {
            if (!Plugin.AltUseShipXfer.Value || tame == null || !tame.IsTamed()) return null;
            Character pet = tame.m_character;
            if (pet != null && !IsMarked(pet))
            {
                Player player = user as Player;
                if (player != null && !InTransferRange(player, tame)) return null;
            }
            string key = HotkeyLabel();
            if (pet != null && IsMarked(pet))
                return "\n[<color=yellow><b>" + key + "</b></color>] Cancel ship move";
            if (pet != null && TameDeck.OnShip(pet))
                return "\n[<color=yellow><b>" + key + "</b></color>] Let this one ashore when you leave";
            return "\n[<color=yellow><b>" + key + "</b></color>] This one boards with you — climb aboard";
        }

        /// <summary>
        /// Announces the move to the user and plays the marker effect at the pet. Any mode other
        /// than Disembark reads as boarding.
        /// </summary>
        internal static void MessageLocal(Humanoid user, Tameable tame, ShipXferMode mode)
        {
            string name = tame.GetHoverName();
            if (mode == ShipXferMode.Disembark)
                SeneaLNotify.TameTransfer(user, name + " — letting ashore");
            else
                SeneaLNotify.TameTransfer(user, name + " — coming aboard");
            if (tame.m_character != null)
                Sparkle(tame.m_character.transform.position, tame);
        }

        /// <summary>
        /// Plays the pet's own effect if it has one, then spawns, 0.8 above the position, the first
        /// prefab from SparkPrefabs that the scene knows, using plain Object.Instantiate.
        /// </summary>
        private static void Sparkle(Vector3 pos, Tameable tame)
        {
            if (tame != null && tame.m_petEffect != null)
                tame.m_petEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
            if (ZNetScene.instance == null) return;
            for (int i = 0; i < SparkPrefabs.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(SparkPrefabs[i]);
                if (prefab == null) continue;
                Object.Instantiate(prefab, pos + Vector3.up * 0.8f, Quaternion.identity);
                return;
            }
        }

        /// <summary>
        /// Resolves a ZDOID to a loaded Player. Returns null when the scene, the object or its
        /// Player component is missing.
        /// </summary>
        private static Player FindPlayer(ZDOID id)
        {
            if (ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            if (go == null) return null;
            return go.GetComponent<Player>();
        }
    }
}
