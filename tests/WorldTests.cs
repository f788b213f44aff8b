/*
 * Uses the shared player to hit trees, logs, destructibles, rocks and wall pieces, with a
 * monster's hit mixed in each time, and reads the mod's counters through Stat. Totals are read
 * first and compared as differences because the counters are static and shared across the
 * collection. Per-object keys use names that only one test touches, so they are checked as
 * absolute values.
 */
using ValheimStatsLogger;
using Xunit;
using static World;

[Collection("Game")]
public class WorldTests
{
    [Fact]
    public void OwnedTreesAndLogsCountAttacksDamageAndTheirFall()
    {
        float treeAttacks = Stat("Total TreeAttacks"), cut = Stat("Total TreesCut");
        LocalPlayer.m_rightItem = Item("$item_axe_bronze");
        TreeBase tree = Spawn<TreeBase>("Beech1(Clone)");
        tree.m_nview = View(true);
        tree.m_health = 50f;
        TreeLog log = Spawn<TreeLog>("BeechLog(Clone)");
        log.m_nview = View(true);
        log.m_health = 40f;

        // The monster's hit must add nothing: every expected attack and damage amount below sums
        // only the player's hits, for example 25 + 25 = 50.
        tree.Damage(Hit(Monster("$enemy_troll_tree", "$item_club"), 10f));
        tree.Damage(Hit(LocalPlayer, 25f));
        // The tree has 50 health, so one 25 hit from the player has not felled it yet.
        Assert.Equal(0, Stat("Total TreesCut") - cut);
        tree.Damage(Hit(LocalPlayer, 25f));
        log.Damage(Hit(LocalPlayer, 45f));

        // The key drops the "(Clone)" suffix from the object name and, for attacks, adds the
        // weapon in the player's right hand.
        Assert.Equal(2, Stat("Beech1 with $item_axe_bronze TreeAttacks"));
        Assert.Equal(50, Stat("Beech1 TreeDamageDone"));
        Assert.Equal(1, Stat("$item_axe_bronze TreesCut"));
        Assert.Equal(treeAttacks + 2, Stat("Total TreeAttacks"));
        Assert.Equal(cut + 1, Stat("Total TreesCut"));
        Assert.Equal(1, Stat("BeechLog ObjectAttacks"));
        // 45 is more than the log's 40 health, so the full hit is counted rather than only the
        // health it removed.
        Assert.Equal(45, Stat("BeechLog with $item_axe_bronze ObjectDamageDone"));
        Assert.Equal(1, Stat("BeechLog ObjectsDestroyed"));
    }

    [Fact]
    public void OwnedDestructiblesCountAttacksDamageAndDestruction()
    {
        float destroyed = Stat("Total ObjectsDestroyed");
        LocalPlayer.m_rightItem = Item("$item_hammer_t");
        Destructible pot = Spawn<Destructible>("Pot(Clone)");
        pot.m_nview = View(true);
        pot.m_health = 20f;

        pot.Damage(Hit(Monster("$enemy_troll_pot", "$item_club"), 5f));
        pot.Damage(Hit(LocalPlayer, 10f));
        pot.Damage(Hit(LocalPlayer, 10f));

        Assert.Equal(2, Stat("Pot with $item_hammer_t ObjectAttacks"));
        Assert.Equal(20, Stat("Pot ObjectDamageDone"));
        Assert.Equal(1, Stat("Pot ObjectsDestroyed"));
        Assert.Equal(destroyed + 1, Stat("Total ObjectsDestroyed"));
    }

    [Fact]
    public void OwnedRocksCountAttacksDamageAndAreMinedWhenEveryAreaIsGone()
    {
        float attacks = Stat("Total RockAttacks"), mined = Stat("Total RocksMined");
        LocalPlayer.m_rightItem = Item("$item_pickaxe_antler");
        MineRock5 rock = Spawn<MineRock5>("rock4_copper");
        // Rock keys come from m_name, not from the object name "rock4_copper".
        rock.m_name = "$rock_tin";
        rock.m_nview = View(true);
        rock.m_areaHealth = new[] { 20f, 20f };

        rock.Damage(Hit(Monster("$enemy_troll_rock", "$item_club"), 5f));
        rock.Damage(Hit(LocalPlayer, 10f));
        rock.Damage(Hit(LocalPlayer, 20f));
        // The hits so far leave at least one area standing, so no rock is counted yet.
        Assert.Equal(0, Stat("$rock_tin RocksMined"));
        rock.Damage(Hit(LocalPlayer, 25f));

        Assert.Equal(3, Stat("$rock_tin with $item_pickaxe_antler RockAttacks"));
        // Only the player's hits count: 10 + 20 + 25 = 55.
        Assert.Equal(55, Stat("$rock_tin RockDamageDone"));
        Assert.Equal(1, Stat("$item_pickaxe_antler RocksMined"));
        Assert.Equal(attacks + 3, Stat("Total RockAttacks"));
        Assert.Equal(mined + 1, Stat("Total RocksMined"));
    }

    [Fact]
    public void OwnedStructuresAreDestroyedOnlyWhenThePlayerHitLast()
    {
        float destroyed = Stat("Total StructuresDestroyed");
        LocalPlayer.m_rightItem = Item("$item_sledge");
        Humanoid troll = Monster("$enemy_troll_wall", "$item_club");
        WearNTear[] walls = new WearNTear[2];
        for (int i = 0; i < walls.Length; i++)
        {
            walls[i] = Spawn<WearNTear>("woodwall");
            walls[i].m_nview = View(true);
            walls[i].m_health = 30f;
            // Structure keys come from the Piece's m_name.
            walls[i].m_piece = Spawn<Piece>("woodwall");
            walls[i].m_piece.m_name = "$piece_woodwall";
        }

        walls[0].Damage(Hit(LocalPlayer, 10f));
        walls[0].Damage(Hit(troll, 10f));
        walls[0].Damage(Hit(LocalPlayer, 15f));
        walls[1].Damage(Hit(LocalPlayer, 10f));
        // Wall 1 reaches 35 of its 30 health on the troll's hit, so it must not count. Wall 0
        // falls on the player's 15 after 10 + 10, so exactly one destruction is expected.
        walls[1].Damage(Hit(troll, 25f));

        Assert.Equal(3, Stat("$piece_woodwall with $item_sledge StructureAttacks"));
        // Only the player's damage counts: 10 + 15 on wall 0 and 10 on wall 1 make 35.
        Assert.Equal(35, Stat("$piece_woodwall StructureDamageDone"));
        Assert.Equal(1, Stat("$piece_woodwall StructuresDestroyed"));
        Assert.Equal(destroyed + 1, Stat("Total StructuresDestroyed"));
    }
}
