// Eyeless dogs and masked enemies, through the plug-in in the shared round.
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class EnemyTests
{
    // On the repair station (island 2), near the main island's ring to it; the ring mouth on the landing island
    // toward the main island; a point on the first water tornado's path over the main island.
    static readonly Vector3 RepairStation = new(-24f, 0.1f, 38f);
    static readonly Vector3 LandingRingMouth = new(-19f, 0.06f, 2.45f);
    static readonly Vector3 TornadoOnePath = new(-82.13f, 0.37f, 40.72f);

    [Fact]
    public void DogsSpawnToTheCapPatrolAndFollowANoiseThroughARingWithoutBiting()
    {
        // The cap counts every dog of the round, so the test needs a round that has had none yet.
        if (DeepDogSpawn.DogAt(0) is not null) Round.Fresh();
        else Round.Reset();
        PauseStorms();
        int mark = Round.Mark;
        try
        {
            // The day's next hour draws the outside enemies from Titan's table: dogs, two at most; then the
            // debug spawn refuses a third.
            var clock = TimeOfDay.Instance;
            clock.currentDayTime = (clock.hour + 1) * clock.lengthOfHours - 0.05f;
            Round.Run(0.2f);
            Assert.Equal(2, Round.Since(mark).Count(line => line.Contains("泰坦节奏自然刷新")));
            Assert.False(Round.Current.TrySpawnDog(out var refused));
            Assert.Contains("上限", refused);
            var dogs = new[] { DeepDogSpawn.DogAt(0), DeepDogSpawn.DogAt(1) };
            Assert.Equal(2, RoundManager.Instance.SpawnedEnemies.OfType<MouthDogAI>().Count(dog => dog != null && !dog.isEnemyDead));

            // Outside on the main island, walking its patrol nodes; only the host may own them.
            var mainNodes = DeepDogSpawn.PatrolNodes(1);
            Round.Run(1f);
            foreach (var dog in dogs)
            {
                Assert.True(dog.isOutside);
                Assert.Same(mainNodes, dog.allAINodes);
                Assert.Contains(dog.roamPlanet.currentTargetNode, mainNodes);
            }
            dogs[0].ChangeOwnershipOfEnemy(1);
            Assert.Equal(0ul, dogs[0].OwnerClientId);

            // A noise on the repair station: the dogs walk to the main island's ring to it and cross.
            for (int i = 0; i < 4; i++)
            {
                RoundManager.Instance.PlayAudibleNoise(RepairStation, 300f, 5f, 0, false, 0);
                Round.Run(0.1f);
            }
            Assert.True(Round.RunUntil(() => dogs.Any(Round.Current.DogTravel.IsCarrying), 15f));
            Assert.True(Round.Logged(mark, "追声前往牵引通道 3 · 岛 1 → 2"));
            var crossing = dogs.First(Round.Current.DogTravel.IsCarrying);
            Assert.True(crossing.currentBehaviourStateIndex >= 2);
            // No bite from the ring: neither its contact nor its kill request reaches the player.
            crossing.OnCollideWithPlayer(Round.Player.thisController);
            crossing.KillPlayerServerRpc((int)Round.Player.playerClientId);
            Round.Run(0.1f);
            Assert.False(Round.Player.isPlayerDead);
            Assert.False(crossing.inKillAnimation);
            string slot = $"狗 #{DeepDogSpawn.SlotOf(crossing) + 1}";
            Assert.True(Round.RunUntil(() => Round.Logged(mark, $"到岸 · 岛 2 · {slot}"), 10f));
            Assert.False(Round.Current.DogTravel.IsCarrying(crossing));
            Assert.Same(DeepDogSpawn.PatrolNodes(2), crossing.allAINodes);
            Assert.False(Round.AnyError(mark));
        }
        finally
        {
            // A new landing frees the round's dog cap for whoever comes next.
            Round.Fresh();
        }
    }

    [Fact]
    public void MaskedFollowsAPlayerThroughARingAndCannotGrabWhileCarried()
    {
        bool paused = PauseStorms();
        ClearDogs();
        Round.Reset();
        int mark = Round.Mark;
        var masked = SpawnMasked(new Vector3(-3f, 0.07f, 14f), 180f);
        try
        {
            Round.Run(1f);
            Assert.Same(Round.Player, masked.targetPlayer);
            Host.Walk(LandingRingMouth);
            string id = masked.NetworkObjectId.ToString();
            Assert.True(Round.RunUntil(() => Round.Logged(mark, $"假人 {id} · 登乘牵引环 1"), 10f));
            // Carried along the ring: it neither grabs the player it touches nor has a late grab accepted.
            masked.OnCollideWithPlayer(Round.Player.thisController);
            masked.KillPlayerAnimationServerRpc((int)Round.Player.playerClientId);
            Round.Run(0.1f);
            Assert.False(masked.startingKillAnimationLocalClient || masked.inKillAnimation);
            Assert.False(masked.agent.enabled);
            Assert.True(Round.RunUntil(() => Round.Logged(mark, $"假人 {id} · 牵引环 1 到岸 · 岛 1"), 10f));
            Assert.True(masked.agent.enabled && masked.agent.isOnNavMesh);
            Assert.False(Round.AnyError(mark));
        }
        finally
        {
            Despawn(masked);
            Round.Reset();
            if (!paused) Round.Current.ToggleAutomaticTornado();
        }
    }

    [Fact]
    public void MaskedIsThrownByATornadoAndLands()
    {
        bool paused = PauseStorms();
        ClearDogs();
        Round.Reset();
        int mark = Round.Mark;
        MaskedPlayerEnemy thrown = null;
        try
        {
            // Route 1 crosses the main island; the masked stands in its way as it comes.
            Assert.Contains("水龙卷 01", Round.Current.StartDebugTornado(1));
            Round.Run(8.4f);
            thrown = SpawnMasked(TornadoOnePath, 0f);
            string id = thrown.NetworkObjectId.ToString();
            Assert.True(Round.RunUntil(() => Round.Logged(mark, $"水龙卷 · 假人 {id} 被卷起"), 5f));
            // Up about the throw height (24 m), then down on the island's ground.
            Assert.True(Round.RunUntil(() => thrown.transform.position.y > 20f, 3f));
            Assert.True(Round.RunUntil(() => Round.Logged(mark, $"水龙卷 · 假人 {id} 摔地"), 8f));
            Assert.True(thrown.isEnemyDead);
            Assert.InRange(thrown.transform.position.y, -0.75f, 3f);
            Assert.False(Round.AnyError(mark));
        }
        finally
        {
            Despawn(thrown);
            Round.Reset();
            if (!paused) Round.Current.ToggleAutomaticTornado();
        }
    }

    /// <summary>Pauses the automatic storms; true when they already were.</summary>
    static bool PauseStorms()
    {
        bool paused = Round.Current.AutomaticTornadoPaused;
        if (!paused) Round.Current.ToggleAutomaticTornado();
        return paused;
    }

    /// <summary>Takes the round's dogs away, so they don't hunt the player in a masked test.</summary>
    static void ClearDogs()
    {
        foreach (var dog in RoundManager.Instance.SpawnedEnemies.OfType<MouthDogAI>().ToArray()) Despawn(dog);
    }

    static MaskedPlayerEnemy SpawnMasked(Vector3 at, float yRotation)
    {
        Assert.True(RoundManager.Instance.SpawnEnemyGameObject(at, yRotation, -1, StockLevels.Masked).TryGet(out var spawned));
        return spawned.GetComponent<MaskedPlayerEnemy>();
    }

    static void Despawn(EnemyAI enemy)
    {
        if (enemy != null && enemy.IsSpawned) enemy.GetComponent<NetworkObject>().Despawn();
    }
}
