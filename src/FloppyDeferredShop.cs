/*
 * Holds a shop's Setup arguments until FloppyAvailability is synchronized, then runs Setup once
 * from Update. Defer stores the arguments and activates the shop's object. Clear or OnDisable
 * cancels the pending setup. DisposeAll runs any still-pending setup at once, as long as the
 * objective hasn't ended, and then destroys every such component, including inactive ones.
 */
using System;
using UnityEngine;

namespace Horse.Floppy
{
    internal sealed class FloppyDeferredShop : MonoBehaviour
    {
        private OuroStoreRoom shop;
        private OuroObjective objective;
        private OuroItemPositions positions;
        private OuroRoom room;
        private int seed;
        private bool pending;

        internal void Defer(OuroStoreRoom owner, OuroObjective source,
            OuroItemPositions itemPositions, OuroRoom sourceRoom, int shopSeed)
        {
            shop = owner;
            objective = source;
            positions = itemPositions;
            room = sourceRoom;
            seed = shopSeed;
            pending = true;
            owner.gameObject.SetActive(true);
        }

        internal void Clear() => pending = false;

        internal static void DisposeAll()
        {
            foreach (FloppyDeferredShop deferred in FindObjectsByType<FloppyDeferredShop>(FindObjectsInactive.Include))
            {
                // pending is cleared before Setup runs, so the setup never happens twice. A
                // failure is only logged, and the component is destroyed anyway.
                bool wasPending = deferred.pending;
                deferred.pending = false;
                if (wasPending && deferred.shop != null && deferred.objective != null
                    && !deferred.objective.HasEnded && GameManager.Instance != null)
                {
                    try { deferred.shop.Setup(deferred.objective, deferred.positions, deferred.room, deferred.seed); }
                    catch (Exception exception) { FloppyPlugin.Log?.LogWarning("Could not restore deferred shop: " + exception); }
                }
                Destroy(deferred);
            }
        }

        private void Update()
        {
            // Waits while the feature state is unknown. Clearing pending makes Setup run exactly
            // once.
            if (!pending || !FloppyAvailability.IsSynchronized)
                return;
            pending = false;
            if (shop != null && objective != null)
                shop.Setup(objective, positions, room, seed);
        }

        private void OnDisable() => pending = false;
    }
}
