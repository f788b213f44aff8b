/*
 * Drives the game through the shared World helpers and reads StatsLogger counters back by name
 * with Stat, checking timed states, item flows, player actions, guardian powers, interactions and
 * projectile bursts. Each test notes the totals it touches before acting, because the counters
 * build up across tests. The asserts then compare differences rather than absolute values. The
 * Game collection makes xUnit run these tests one after another with the other suites in that
 * collection, since they all share one local player and one stats store.
 */
using System.Linq;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;
using static World;

[Collection("Game")]
public class ActivityTests
{
    /// <summary>
    /// Each entry becomes a stat named entry + " Time". SetStates drives twelve of them through
    /// player flags, while Shipping and Carting come from a ship trigger and a pulled cart.
    /// </summary>
    private static readonly string[] States = { "Shipping", "Swimming", "Sneaking", "Crouching", "Sitting", "SafeAtHome", "PvPModeEnabled", "Running", "Sleeping", "Carting", "Encumbered", "Sheltered", "Inside", "Building" };

    /// <summary>
    /// Sets every player flag behind the States list to the same value, so one call turns all the
    /// flag-driven states on or off together.
    /// </summary>
    private static void SetStates(bool value)
    {
        Player p = LocalPlayer;
        p.m_swimming = p.m_sneaking = p.m_crouching = p.m_sitting = p.m_safeInHome = p.m_pvp = value;
        p.m_running = p.m_sleeping = p.m_encumbered = p.m_inShelter = p.m_inInterior = p.m_placeMode = value;
    }

    [Fact]
    public void EachFrameAddsItsTimeToEveryStateThatHoldsBufferedForFiveSeconds()
    {
        // Total Time must stay last, because the final assert reads it at names.Length - 1.
        string[] names = States.Select(state => state + " Time").Concat(new[] { "BlackForest Biome", "Rested StatusEffect", "LastDeath Time", "LastDamageTaken Time", "Total Time" }).ToArray();
        // The ship's trigger takes a collider, so one is added if the player has none.
        Collider body = LocalPlayer.GetComponent<Collider>() ?? LocalPlayer.gameObject.AddComponent<Collider>();
        Ship ship = Spawn<Ship>("Karve");
        Vagon cart = Spawn<Vagon>("Cart"), other = Spawn<Vagon>("Cart");
        StatusEffect rested = new StatusEffect { m_name = "Rested" };
        SetStates(true);
        LocalPlayer.m_currentBiome = Heightmap.Biome.BlackForest;
        LocalPlayer.m_seman.m_statusEffects.Add(rested);
        ship.OnTriggerEnter(body);
        cart.m_attachedTo = LocalPlayer;
        // Another cart's physics step leaves the pulled cart's state alone.
        cart.FixedUpdate();
        other.FixedUpdate();
        // Saving before the snapshot folds any time already pending into the values read, as the
        // asserts after the later saves rely on.
        Game.instance.SavePlayerProfile(false);
        float[] before = names.Select(Stat).ToArray();

        // Five one-second frames change none of the read values, because the time is still
        // buffered.
        for (int frame = 0; frame < 5; frame++)
        {
            MonoBehaviour.RunFrame(1f);
        }
        Assert.Equal(before, names.Select(Stat));
        // The sixth frame lets the buffered time show, so every name rises by exactly 5, for
        // example a Total Time of 100 reads 105.
        MonoBehaviour.RunFrame(1f);
        Assert.Equal(before.Select(amount => amount + 5f), names.Select(Stat));
        // The pretty total time is always two digits each for hours, minutes and seconds.
        Assert.Matches(@"^\d\d:\d\d:\d\d$", StatsLogger.Stats.GetStatsList().Find(e => e.GetPrettyName() == "Total Time").GetFormattedAmount());

        ship.OnTriggerExit(body);
        cart.m_attachedTo = null;
        cart.FixedUpdate();
        SetStates(false);
        LocalPlayer.m_currentBiome = Heightmap.Biome.Meadows;
        LocalPlayer.m_seman.m_statusEffects.Remove(rested);
        Game.instance.SavePlayerProfile(false);
        before = names.Select(Stat).ToArray();
        // With no local player, seven frames add nothing to any name, not even after the save.
        Player.m_localPlayer = null;
        for (int frame = 0; frame < 7; frame++)
        {
            MonoBehaviour.RunFrame(1f);
        }
        Player.m_localPlayer = LocalPlayer;
        Game.instance.SavePlayerProfile(false);
        Assert.Equal(before, names.Select(Stat));
        // Once every state is cleared, a frame still adds one second to Total Time but none to the
        // state times.
        MonoBehaviour.RunFrame(1f);
        Game.instance.SavePlayerProfile(false);
        Assert.Equal(before.Take(States.Length), names.Take(States.Length).Select(Stat));
        Assert.Equal(before[names.Length - 1] + 1f, Stat("Total Time"));
    }

    [Fact]
    public void ItemsAreCountedWhenTheGameAcceptsThemIntoOrOutOfThePlayersInventory()
    {
        Inventory inventory = LocalPlayer.GetInventory();
        float picked = Stat("Total PickedUp"), crafted = Stat("Total Crafted");
        // The stack of five counts as five picked up. The single item is never placed in the
        // player's inventory.
        ItemDrop.ItemData berries = Item("$item_raspberries", 5), other = Item("$item_raspberries");

        inventory.AddItem(berries);
        // An item added to an inventory that is not the player's is not counted.
        new Inventory().AddItem(other);
        LocalPlayer.ConsumeItem(inventory, berries);
        // Consuming or dropping an item the player's inventory does not hold counts nothing, so
        // Consumed stays 1 and Dropped stays 3.
        LocalPlayer.ConsumeItem(inventory, other);
        LocalPlayer.DropItem(inventory, berries, 3);
        LocalPlayer.DropItem(inventory, other, 1);
        // Only the first of these three adds counts as crafted: crafter 1 named Tester into the
        // player's inventory. The other crafter and the other inventory leave Crafted at 20.
        inventory.AddItem("$item_arrow_wood", 20, 1, 0, 1L, "Tester");
        inventory.AddItem("$item_arrow_wood", 20, 1, 0, 2L, "Astrid");
        new Inventory().AddItem("$item_arrow_wood", 20, 1, 0, 1L, "Tester");

        Assert.Equal(5, Stat("$item_raspberries PickedUp"));
        Assert.Equal(picked + 5, Stat("Total PickedUp"));
        Assert.Equal(1, Stat("$item_raspberries Consumed"));
        Assert.Equal(3, Stat("$item_raspberries Dropped"));
        Assert.Equal(20, Stat("$item_arrow_wood Crafted"));
        Assert.Equal(crafted + 20, Stat("Total Crafted"));
    }

    [Fact]
    public void BuildingJumpsTeleportsAndSleepsCountForTheLocalPlayerOnly()
    {
        float built = Stat("Total Built"), jumps = Stat("Total Jumps"), teleports = Stat("Total Teleported"), sleeps = Stat("Total Sleeps");
        Player other = Spawn<Player>("Astrid");
        Piece bench = Spawn<Piece>("piece_workbench");
        bench.m_name = "$piece_workbench";

        // Placing a piece outside place mode and another player's placement are not counted, so
        // Built rises by one.
        LocalPlayer.PlacePiece(bench);
        LocalPlayer.m_placeMode = other.m_placeMode = true;
        LocalPlayer.PlacePiece(bench);
        other.PlacePiece(bench);
        LocalPlayer.m_placeMode = false;
        LocalPlayer.OnJump();
        other.OnJump();
        LocalPlayer.TeleportTo(new Vector3(1f, 0f, 1f), default, true);
        LocalPlayer.m_encumbered = true;
        // A teleport while encumbered is not counted.
        LocalPlayer.TeleportTo(new Vector3(2f, 0f, 2f), default, true);
        LocalPlayer.m_encumbered = false;
        LocalPlayer.SetSleeping(true);
        LocalPlayer.SetSleeping(false);

        Assert.Equal(1, Stat("$piece_workbench Built"));
        Assert.Equal(built + 1, Stat("Total Built"));
        Assert.Equal(jumps + 1, Stat("Total Jumps"));
        Assert.Equal(teleports + 1, Stat("Total Teleported"));
        Assert.Equal(sleeps + 1, Stat("Total Sleeps"));
    }

    [Fact]
    public void GuardianPowerUsesAreCountedWhenTheActivationSucceeds()
    {
        float used = Stat("Total UsedPower");

        // With no guardian power set, activation fails and nothing is counted.
        LocalPlayer.m_guardianSE = null;
        Assert.False(LocalPlayer.ActivateGuardianPower());
        LocalPlayer.m_guardianSE = new StatusEffect { m_name = "GP_Eikthyr" };
        Assert.True(LocalPlayer.ActivateGuardianPower());

        Assert.Equal(1, Stat("GP_Eikthyr UsedPower"));
        Assert.Equal(used + 1, Stat("Total UsedPower"));
    }

    /// <summary>
    /// An interactable with no hover name. Using it changes no counter, so Total Interacted rises
    /// only for the door.
    /// </summary>
    private class Lever : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return true;
        }
    }

    [Fact]
    public void InteractionsAreCountedByTheHoverNameOfTheObject()
    {
        float interacted = Stat("Total Interacted");
        Door door = Spawn<Door>("door");
        door.m_name = "$piece_door";
        GameObject handle = new GameObject("handle");
        // The interaction happens on a child object but is counted under the parent door's name.
        handle.transform.parent = door.transform;

        LocalPlayer.Interact(handle, false, false);
        LocalPlayer.Interact(Spawn<Lever>("lever").gameObject, false, false);

        Assert.Equal(1, Stat("$piece_door Interacted"));
        Assert.Equal(interacted + 1, Stat("Total Interacted"));
    }

    [Fact]
    public void ProjectileBurstsAreCountedPerAmmoAndWeapon()
    {
        float fired = Stat("Total ProjectilesFired");
        ItemDrop.ItemData arrows = Item("$item_arrow_flint", 10);
        LocalPlayer.GetInventory().AddItem(arrows);

        // The first burst counts both the ammo-with-weapon key and the weapon key. The staff has
        // no ammo, so only its weapon key counts.
        new Attack { m_character = LocalPlayer, m_weapon = Item("$item_bow_t"), m_ammoItem = arrows }.FireProjectileBurst();
        new Attack { m_character = LocalPlayer, m_weapon = Item("$item_staff_fireball") }.FireProjectileBurst();
        // A monster's burst counts nothing, and no burst falls back to an Unknown key, so the
        // total rises by 2.
        new Attack { m_character = Monster("$enemy_archer", "$item_bow_t"), m_weapon = Item("$item_bow_t"), m_ammoItem = arrows }.FireProjectileBurst();

        Assert.Equal(1, Stat("$item_arrow_flint with $item_bow_t ProjectilesFired"));
        Assert.Equal(1, Stat("$item_bow_t ProjectilesFired"));
        Assert.Equal(1, Stat("$item_staff_fireball ProjectilesFired"));
        Assert.Equal(0, Stat("Unknown ProjectilesFired"));
        Assert.Equal(fired + 2, Stat("Total ProjectilesFired"));
    }
}
