/*
 * Keeps one travel state per DeepDogSpawn slot for the round's dogs and fans the round's travel
 * calls out to every slot. Dogs are matched through DeepDogSpawn.SlotOf, so only dogs that
 * DeepDogSpawn placed this round have a state.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GiantsDeep;

/// <summary>One round's Mouth Dog travel state, one per spawn slot.</summary>
internal sealed class DeepDogTravel
{
    /// <summary>
    /// Sized by the spawn cap, so a slot number from DeepDogSpawn indexes it directly.
    /// </summary>
    private readonly DeepDogTravelState[] states = new DeepDogTravelState[DeepDogSpawn.MaxPerRound];

    internal DeepDogTravel(DeepTerrain terrain)
    {
        for (int slot = 0; slot < states.Length; slot++)
        {
            states[slot] = new DeepDogTravelState(terrain, slot);
        }
    }

    internal DeepDogTravelState Find(MouthDogAI candidate)
    {
        int slot = DeepDogSpawn.SlotOf(candidate);
        // Returns null for dogs without a slot, or when that slot's Adopt returns false.
        return slot >= 0 && states[slot].Adopt() ? states[slot] : null;
    }
    internal bool IsCarrying(MouthDogAI candidate) => Find(candidate)?.IsCarrying(candidate) ?? false;
    /// <summary>
    /// Takeoff is blocked for the island as soon as any slot's state blocks it.
    /// </summary>
    internal bool BlocksTakeoff(int island)
    {
        foreach (DeepDogTravelState state in states)
        {
            if (state.BlocksTakeoff(island))
            {
                return true;
            }
        }
        return false;
    }
    internal void Tick(DeepRingTransit.Route[] routes, bool leaving)
    {
        foreach (DeepDogTravelState state in states)
        {
            state.Tick(routes, leaving);
        }
    }
    internal void FollowBoarding(PlayerControllerB player, int directedLane, DeepRingTransit.Route[] routes)
    {
        foreach (DeepDogTravelState state in states)
        {
            state.FollowBoarding(player, directedLane, routes);
        }
    }
    internal void CarryWithIsland(int flight, float delta, float height)
    {
        foreach (DeepDogTravelState state in states)
        {
            state.CarryWithIsland(flight, delta, height);
        }
    }

    internal bool TryTestRing(int bridge, DeepRingTransit.Route[] routes, out string feedback)
    {
        // This default stays only if no state adopts. Otherwise feedback holds the last message
        // written by an adopting state's TryTestRing.
        feedback = "这一局还没有活着的无眼狗。";
        foreach (DeepDogTravelState state in states)
        {
            // Stops at the first state that adopts and passes the ring test.
            if (state.Adopt() && state.TryTestRing(bridge, routes, out feedback))
            {
                return true;
            }
        }
        return false;
    }
}
