/*
 * Lets a hungry tame animal take food out of a nearby container when the game's own food hunt has
 * found nothing. A Harmony postfix on MonsterAI.UpdateConsumeItem calls Run, which keeps a
 * per-animal FeedState. FindContainer picks the closest container that IsUsable accepts and that
 * is not blacklisted. Run walks the animal to it and turns it to face it, and Eat removes one item
 * and fires the consume callback, effects and animation. Private game fields and methods are
 * reached through cached Harmony field refs and MethodInfo objects. The animal's and the
 * container's network views must both be owned locally before anything changes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AutoFeed
{
    // Per animal AI memory: containers we tried recently and the one currently chased
    internal class FeedState
    {
        /// <summary>
        /// Container currently being approached; null while searching or idle.
        /// </summary>
        public Container target;
        /// <summary>
        /// Time.time before which no new scan runs while target is null.
        /// </summary>
        public float nextSearchTime;
        /// <summary>
        /// Time.time after which the current target is blacklisted if the animal has not eaten from
        /// it yet.
        /// </summary>
        public float giveUpTime;
        /// <summary>
        /// Blacklist mapping a container to the Time.time until which FindContainer ignores it.
        /// Entries are only written or overwritten, never removed; an expired one is simply
        /// ignored.
        /// </summary>
        public readonly Dictionary<Container, float> skipUntil = new Dictionary<Container, float>();
    }

    // Auto feed: a hungry tame animal moves to a food chest on its own and eats from it
    // Hooks MonsterAI.UpdateConsumeItem, the hunt routine that normally only targets free items
    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    internal static class UpdateConsumeItem_Patch
    {
        private const float SearchInterval = 1f;   // seconds between container scans
        private const float GiveUpAfter = 20f;     // give up on a container after this long
        private const float SkipFor = 30f;         // one failed attempt blacklists a container this long
        /// <summary>
        /// LookAngle is the tolerance in degrees passed to IsLookingAt before eating. MaxHeightDiff
        /// is the allowed vertical gap between animal and container, in world units.
        /// </summary>
        private const float LookAngle = 30f;
        private const float MaxHeightDiff = 3f;

        /// <summary>
        /// Keyed weakly on the AI, so a state goes away with its animal and needs no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, FeedState> states = new ConditionalWeakTable<MonsterAI, FeedState>();

        /// <summary>
        /// Private game fields read by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> f_nview = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Character> f_character = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> f_tamable = AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> f_animator = AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");
        private static readonly AccessTools.FieldRef<Container, ZNetView> f_containerNview = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// Overloads are chosen by exact parameter types, and the object arrays passed to Invoke
        /// later must follow the same order, e.g. MoveTo takes (float, Vector3, float, bool).
        /// </summary>
        private static readonly MethodInfo m_moveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo m_lookAt = AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
        private static readonly MethodInfo m_isLookingAt = AccessTools.Method(typeof(BaseAI), "IsLookingAt", new[] { typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo m_havePath = AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) });
        private static readonly MethodInfo m_stopMoving = AccessTools.Method(typeof(BaseAI), "StopMoving");
        private static readonly MethodInfo m_containerSave = AccessTools.Method(typeof(Container), "Save");

        /// <summary>
        /// -1 means the layer mask has not been built yet; FindContainer fills it on first use.
        /// </summary>
        private static int pieceMask = -1;

        /// <summary>
        /// Low priority makes this postfix run after normal-priority postfixes, so it sees their
        /// result.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
        {
            try
            {
                // A true result means the vanilla hunt already has something to do, so the patch
                // acts only when that hunt came up empty.
                if (__result || !BepInExPlugin.modEnabled.Value || !BepInExPlugin.isOn.Value) return;
                if (Run(__instance, humanoid, dt)) __result = true;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, which leaves __result as it was so the AI
                // update carries on.
                BepInExPlugin.Log.LogWarning("Auto Feed error on " + (__instance != null ? __instance.name : "?") + ": " + e);
            }
        }

        // True when the animal moves towards a container or eats from one, false to let vanilla run
        private static bool Run(MonsterAI ai, Humanoid humanoid, float dt)
        {
            ZNetView view = f_nview(ai);
            Character character = f_character(ai);
            Tameable tameable = f_tamable(ai);

            // Only the owner of the animal's network object drives its AI; other clients return
            // without touching state.
            if (view == null || !view.IsValid() || !view.IsOwner() || character == null || tameable == null) return false;
            if (!character.IsTamed() || !tameable.IsHungry() || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                // Forget clears only the target; the blacklist survives for the next time the
                // animal is hungry.
                Forget(ai);
                return false;
            }

            string animalName = BepInExPlugin.GetPrefabName(ai.gameObject.name);
            if (BepInExPlugin.ParseList(BepInExPlugin.animalDisallowTypes.Value).Contains(animalName)) return false;

            FeedState state = states.GetOrCreateValue(ai);
            Vector3 pos = ai.transform.position;
            float now = Time.time;
            // Distance at which the animal counts as arrived: the larger of the configured
            // proximity and the consume range, plus the animal's radius (at least 0.3). For
            // example, proximity 2, consume range 1 and radius 0.5 give 2.5.
            float reach = Mathf.Max(BepInExPlugin.moveProximity.Value, ai.m_consumeRange) + Mathf.Max(character.GetRadius(), 0.3f);

            if (state.target != null)
            {
                // An expired target is blacklisted for SkipFor. One that merely became unusable
                // (in use, out of height range, not owned) is dropped without a blacklist entry.
                bool expired = now > state.giveUpTime;
                if (expired || !IsUsable(state.target, ai, pos, out _))
                {
                    if (expired)
                    {
                        state.skipUntil[state.target] = now + SkipFor;
                        BepInExPlugin.Dbgl(animalName + " couldn't reach " + state.target.name + ", trying other containers for a while");
                    }
                    state.target = null;
                }
            }
            else if (now < state.nextSearchTime) return false;

            if (state.target == null)
            {
                // The next scan is scheduled before searching, so a failed search waits
                // SearchInterval. A target dropped just above is replaced at once, because this
                // branch ignores nextSearchTime.
                state.nextSearchTime = now + SearchInterval;
                state.target = FindContainer(ai, character, pos, reach, state, now);
                if (state.target == null) return false;
                // The animal has GiveUpAfter seconds from now to reach the container and eat.
                state.giveUpTime = now + GiveUpAfter;
                BepInExPlugin.Dbgl(animalName + " found container " + state.target.name + " at " + state.target.transform.position);
            }

            Container container = state.target;
            Vector3 cpos = container.transform.position;
            // Horizontal distance only; height is limited separately by MaxHeightDiff in IsUsable.
            float dist = Utils.DistanceXZ(pos, cpos);

            // Without requireMove, the animal eats from whatever container FindContainer accepted,
            // at any distance within containerRange.
            if (BepInExPlugin.requireMove.Value)
            {
                if (dist > reach)
                {
                    // Aims to stop at 90% of reach so a later check finds dist within reach.
                    // Returning true tells the caller the AI is busy.
                    m_moveTo.Invoke(ai, new object[] { dt, cpos, reach * 0.9f, false });
                    return true;
                }
                m_stopMoving.Invoke(ai, null);
                m_lookAt.Invoke(ai, new object[] { cpos });
                // Keeps returning true each update until the animal faces the container within
                // LookAngle degrees.
                if (!(bool)m_isLookingAt.Invoke(ai, new object[] { cpos, LookAngle, false })) return true;
            }

            // The inventory is checked again because it may have changed since the search. Finding
            // no food drops the target without blacklisting it.
            if (!IsUsable(container, ai, pos, out ItemDrop.ItemData item) || item == null)
            {
                state.target = null;
                return false;
            }

            Eat(ai, humanoid, character, container, item, animalName, dist);
            // After eating, the target is cleared so a later hungry update starts a fresh scan.
            Forget(ai);
            return true;
        }

        private static void Forget(MonsterAI ai)
        {
            if (states.TryGetValue(ai, out FeedState state)) state.target = null;
        }

        // Closest usable container in the area the animal knows how to reach
        private static Container FindContainer(MonsterAI ai, Character character, Vector3 pos, float reach, FeedState state, float now)
        {
            if (pieceMask == -1) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");

            float range = Mathf.Max(BepInExPlugin.containerRange.Value, 0f);
            // The sphere query returns every piece collider in range. A container with several
            // colliders shows up several times, which seen filters out.
            Collider[] hits = Physics.OverlapSphere(pos, range, pieceMask);
            HashSet<Container> seen = new HashSet<Container>();

            Container best = null;
            float bestDist = float.MaxValue;

            foreach (Collider collider in hits)
            {
                if (collider == null) continue;
                Container candidate = collider.GetComponentInParent<Container>();
                if (candidate == null || !seen.Add(candidate)) continue;

                // Blacklisted containers are skipped until their time has passed.
                if (state.skipUntil.TryGetValue(candidate, out float skip) && now < skip) continue;
                if (!IsUsable(candidate, ai, pos, out ItemDrop.ItemData item) || item == null) continue;

                Vector3 cpos = candidate.transform.position;
                float d = Utils.DistanceXZ(pos, cpos);
                // Range is checked again on horizontal distance, since a collider can lie inside
                // the sphere while the container's own position is outside it. Ties keep the
                // earlier candidate.
                if (d > range || d >= bestDist) continue;

                // The path query runs last, and only for candidates beyond reach that would become
                // the new best.
                if (BepInExPlugin.requireMove.Value && d > reach && !(bool)m_havePath.Invoke(ai, new object[] { cpos }))
                {
                    BepInExPlugin.Dbgl(ai.name + " has no path to " + candidate.name);
                    continue;
                }

                best = candidate;
                bestDist = d;
            }

            return best;
        }

        // A container we are allowed to eat from: close in height, not in use, on the prefix list; food is the first edible item
        private static bool IsUsable(Container c, MonsterAI ai, Vector3 animalPos, out ItemDrop.ItemData food)
        {
            food = null;
            if (c == null) return false;

            ZNetView view = f_containerNview(c);
            // Eat changes this inventory, so the container's network object must be owned here and
            // not open by anyone.
            if (view == null || !view.IsValid() || !view.IsOwner() || c.IsInUse()) return false;
            // For example, an animal at y 10 and a chest at y 13.5 differ by 3.5, so the chest is
            // rejected.
            if (Mathf.Abs(c.transform.position.y - animalPos.y) > MaxHeightDiff) return false;

            bool allowed = false;
            // Names match by case-insensitive prefix; a container matching no prefix is never
            // used.
            foreach (string prefix in BepInExPlugin.ParseList(BepInExPlugin.containerNameStartsWith.Value))
            {
                if (c.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    allowed = true;
                    break;
                }
            }
            if (!allowed) return false;

            Inventory inventory = c.GetInventory();
            if (inventory == null) return false;

            HashSet<string> disallowed = BepInExPlugin.ParseList(BepInExPlugin.feedDisallowTypes.Value);
            bool hasNonFood = false;
            // food ends up as the first edible item in inventory order, and hasNonFood records
            // whether any other item is present.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                if (IsFoodFor(ai, item, disallowed))
                {
                    if (food == null) food = item;
                    continue;
                }
                hasNonFood = true;
            }
            // With requireOnlyFood, a chest holding anything else yields no food. The method still
            // returns true when food is null; callers that need food test it themselves.
            if (hasNonFood && BepInExPlugin.requireOnlyFood.Value) food = null;

            return true;
        }

        private static bool IsFoodFor(MonsterAI ai, ItemDrop.ItemData item, HashSet<string> disallowed)
        {
            // Items without a drop prefab can't be excluded by the disallow list.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab != null && disallowed.Contains(prefab)) return false;

            foreach (ItemDrop food in ai.m_consumeItems)
            {
                if (food == null || food.m_itemData == null || food.m_itemData.m_shared == null) continue;
                // Matched by shared item name, so any stack of the same item type counts.
                if (food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
            }
            return false;
        }

        private static ItemDrop FoodPrefab(MonsterAI ai, ItemDrop.ItemData item)
        {
            foreach (ItemDrop food in ai.m_consumeItems)
            {
                // Same match as IsFoodFor; the returned prefab is what the consume callback
                // receives.
                if (food != null && food.m_itemData != null && food.m_itemData.m_shared != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return food;
            }
            return null;
        }

        private static void Eat(MonsterAI ai, Humanoid humanoid, Character character, Container container, ItemDrop.ItemData item, string animalName, float distance)
        {
            ItemDrop foodPrefab = FoodPrefab(ai, item);
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

            // If removal fails, nothing else happens: no save, callback, effects or animation.
            if (!container.GetInventory().RemoveItem(item, 1)) return;
            if (m_containerSave != null) m_containerSave.Invoke(container, null);

            BepInExPlugin.Dbgl(animalName + " ate " + name + " from " + container.name + " (distance " + distance.ToString("0.0") + ")");

            // Listeners get the matching prefab from the consume list, not the container's item.
            if (ai.m_onConsumedItem != null) ai.m_onConsumedItem(foodPrefab);
            if (humanoid != null && humanoid.m_consumeItemEffects != null)
                humanoid.m_consumeItemEffects.Create(ai.transform.position, Quaternion.identity, null, 1f, -1);

            ZSyncAnimation animator = f_animator(ai);
            if (animator != null) animator.SetTrigger("consume");
        }
    }
}
