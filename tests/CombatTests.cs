/*
 * Checks how hits, kills, damage taken, deaths, blocks, staggers and raven dismissals are counted,
 * with keys built from target or attacker name, level and weapon. Hits on characters and objects
 * another peer owns are held in LocalHitCollector. They are only counted once a damage text shows
 * their damage at the same point. A kill is counted when the object's ZDO is destroyed. Totals are
 * read before acting, so the asserts compare differences in counters shared with other tests.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;
using static World;

[Collection("Game")]
public class CombatTests
{
    [Fact]
    public void HitsAndKillsAreCountedPerTargetLevelAndWeapon()
    {
        // The game's own kill counter, which the mod raises only while RetailKillsIncrease is on.
        PlayerStats retail = Game.instance.GetPlayerProfile().m_playerStats;
        float attacks = Stat("Total Attacks"), damage = Stat("Total DamageDone"), kills = Stat("Total Kills");
        int retailKills = retail.m_kills;
        Character deer = Spawn<Character>("Deer");
        deer.m_name = "$enemy_deer";
        deer.m_nview = View(true);
        Humanoid greyling = Monster("$enemy_greyling", "$item_stone");
        greyling.m_level = 2;
        LocalPlayer.m_rightItem = Item("$item_axe");

        // Each hit is counted under four keys, with and without level and with and without weapon,
        // plus the weapon key alone.
        deer.Damage(Hit(LocalPlayer, 30f));
        greyling.Damage(Hit(LocalPlayer, 20f));

        Assert.Equal(attacks + 2, Stat("Total Attacks"));
        Assert.Equal(damage + 50, Stat("Total DamageDone"));
        foreach (string key in new[] { "$enemy_deer (Level 1) with $item_axe", "$enemy_deer (Level 1)", "$enemy_deer with $item_axe", "$enemy_deer" })
        {
            Assert.Equal(1, Stat(key + " Attacks"));
            Assert.Equal(30, Stat(key + " DamageDone"));
        }
        // The weapon key gathers hits on both targets: 1 on the deer plus 1 on the greyling gives
        // 2.
        Assert.Equal(2, Stat("$item_axe Attacks"));
        Assert.Equal(20, Stat("$enemy_greyling (Level 2) with $item_axe DamageDone"));

        // The kill goes to the weapon of the last hit; inckills raises the game's own count.
        LocalPlayer.m_rightItem = Item("$item_club");
        deer.Damage(Hit(LocalPlayer, 100f));
        Assert.Equal(1, Stat("$enemy_deer (Level 1) with $item_club Kills"));
        Assert.Equal(0, Stat("$enemy_deer with $item_axe Kills"));
        // The deer's kill raised the game's counter by one.
        Assert.Equal(retailKills + 1, retail.m_kills);

        StatsLogger.Stats.RetailKillsIncrease = false;
        // With the option off, the kill is still logged but the game's counter stays where it was.
        greyling.Damage(Hit(LocalPlayer, 100f));
        StatsLogger.Stats.RetailKillsIncrease = true;
        Assert.Equal(1, Stat("$enemy_greyling (Level 2) Kills"));
        Assert.Equal(retailKills + 1, retail.m_kills);

        Humanoid unhit = Monster("$enemy_unhit", "$item_stone");
        // A kill by the greyling is not the player's, so Total Kills rises only by the player's
        // two kills.
        unhit.Damage(Hit(greyling, 200f));
        Assert.Equal(kills + 2, Stat("Total Kills"));
    }

    [Fact]
    public void HitsOnThePlayerAndDeathsAreCountedByCause()
    {
        float hits = Stat("Total TakingHits"), taken = Stat("Total DamageTaken"), deaths = Stat("Total Deaths");
        string[] causes = { "$enemy_troll (Level 1) with $item_log", "Gravity", "Drowning", "EdgeOfTheWorld", "Unknown" };
        float[] damage = causes.Select(cause => Stat(cause + " DamageTaken")).ToArray(), died = causes.Select(cause => Stat(cause + " Deaths")).ToArray();
        Humanoid troll = Monster("$enemy_troll", "$item_log");
        LocalPlayer.m_health = 1000f;
        LocalPlayer.transform.position = new Vector3(7f, 0f, 7f);
        // One frame lets LastDamageTaken Time grow past zero, so the reset by the next hit is
        // visible.
        MonoBehaviour.RunFrame(1f);
        Game.instance.SavePlayerProfile(false);
        Assert.NotEqual(0, Stat("LastDamageTaken Time"));

        LocalPlayer.Damage(Hit(troll, 40f));
        Assert.Equal(1, Stat("$enemy_troll (Level 1) with $item_log TakingHits"));
        Assert.Equal(40, Stat("$item_log DamageTaken"));
        Assert.Equal(hits + 1, Stat("Total TakingHits"));
        Assert.Equal(0, Stat("LastDamageTaken Time"));

        // Hits with no attacker are classed by point and direction. At the last ground point with
        // the ground normal they count as Gravity. At the center point going down they count as
        // Drowning. At (0,9,0) going down they count as Unknown.
        LocalPlayer.Damage(Hit(null, 5f, LocalPlayer.m_lastGroundPoint, LocalPlayer.m_lastGroundNormal));
        LocalPlayer.Damage(Hit(null, 6f, LocalPlayer.GetCenterPoint(), Vector3.down));
        // A hit at zero point with zero direction adds no damage taken anywhere, so EdgeOfTheWorld
        // gains 0 here.
        LocalPlayer.Damage(Hit(null, 7f, Vector3.zero, Vector3.zero));
        LocalPlayer.Damage(Hit(null, 8f, new Vector3(0f, 9f, 0f), Vector3.down));
        Assert.Equal(damage.Zip(new[] { 40f, 5f, 6f, 0f, 8f }, (before, hit) => before + hit), causes.Select(cause => Stat(cause + " DamageTaken")));
        // 40 + 5 + 6 + 8 = 59. The 7 from the zero-point hit is left out.
        Assert.Equal(taken + 59, Stat("Total DamageTaken"));

        // Each death goes to the cause of the hit that killed, and writes the stats file.
        string file = Path.Combine(Folder, "Tester.dat");
        // The same five kinds of hit, each at 50 damage against 10 health, so each one kills. A
        // zero point with zero direction now counts as EdgeOfTheWorld, and Vector3.down with zero
        // direction counts as Unknown.
        foreach (HitData killing in new[] { Hit(troll, 50f), Hit(null, 50f, LocalPlayer.m_lastGroundPoint, LocalPlayer.m_lastGroundNormal), Hit(null, 50f, LocalPlayer.GetCenterPoint(), Vector3.down), Hit(null, 50f, Vector3.zero, Vector3.zero), Hit(null, 50f, Vector3.down, Vector3.zero) })
        {
            LocalPlayer.m_health = 10f;
            MonoBehaviour.RunFrame(1f);
            Game.instance.SavePlayerProfile(false);
            // The file is deleted first, so its existence afterwards shows the death wrote it.
            File.Delete(file);
            LocalPlayer.Damage(killing);
            // A death resets LastDeath Time to zero.
            Assert.Equal(0, Stat("LastDeath Time"));
            Assert.True(File.Exists(file));
        }
        LocalPlayer.m_health = 100f;
        // A death with no hit since the last one is Unknown too.
        LocalPlayer.OnDeath();
        // Each cause gains one death, and Unknown gains two counting the bare OnDeath.
        Assert.Equal(died.Select((before, i) => before + (i == 4 ? 2 : 1)), causes.Select(cause => Stat(cause + " Deaths")));
        // Five deaths in the loop plus the bare one make 6.
        Assert.Equal(deaths + 6, Stat("Total Deaths"));

        // A creature that is no Humanoid hits with no weapon.
        Character wolf = Spawn<Character>("Wolf");
        wolf.m_name = "$enemy_wolf";
        LocalPlayer.Damage(Hit(wolf, 12f));
        // The level defaults to 1, and the missing weapon shows as Unknown.
        Assert.Equal(1, Stat("$enemy_wolf (Level 1) with Unknown TakingHits"));
    }

    [Fact]
    public void BlocksAndStaggersAreCountedPerAttackerAndWeapon()
    {
        float blocks = Stat("Total Blocks"), blocked = Stat("Total BlockedDamage"), staggers = Stat("Total Staggers");
        Humanoid skeleton = Monster("$enemy_skeleton", "$item_bow");
        // Blocked damage is capped at the block power of 10.
        LocalPlayer.m_blockPower = 10f;

        LocalPlayer.BlockAttack(Hit(skeleton, 15f), skeleton);
        Assert.Equal(0, Stat("Total Staggers") - staggers);
        LocalPlayer.BlockAttack(Hit(skeleton, 8f), skeleton);
        // A block by the skeleton against the player counts nothing, so Total Blocks rises by 3.
        skeleton.BlockAttack(Hit(LocalPlayer, 4f), LocalPlayer);
        // A hit with no attacker is blocked as Unknown.
        LocalPlayer.BlockAttack(Hit(null, 15f), null);

        Assert.Equal(2, Stat("$enemy_skeleton (Level 1) with $item_bow Blocks"));
        // min(15, 10) + min(8, 10) = 18.
        Assert.Equal(18, Stat("$enemy_skeleton with $item_bow BlockedDamage"));
        Assert.Equal(1, Stat("$item_bow Staggers"));
        Assert.Equal(1, Stat("Unknown (Level 0) with Unknown Blocks"));
        Assert.Equal(blocks + 3, Stat("Total Blocks"));
        // 18 from the skeleton plus min(15, 10) from the unattributed hit gives 28.
        Assert.Equal(blocked + 28, Stat("Total BlockedDamage"));
        // The first block caused no stagger, so the one stagger under $item_bow comes from the
        // second block.
        Assert.Equal(staggers + 1, Stat("Total Staggers"));
    }

    [Fact]
    public void RavensHitByThePlayerAreDismissed()
    {
        Raven raven = Spawn<Raven>("Raven");
        raven.m_name = "$npc_raven";

        // Only a hit by the player dismisses the raven, so the count is 1.
        raven.Damage(Hit(Monster("$enemy_neck", "$item_bite"), 1f));
        raven.Damage(Hit(LocalPlayer, 1f));

        Assert.Equal(1, Stat("$npc_raven Dismissed"));
    }

    [Fact]
    public void HitsOnCharactersAnotherPeerOwnsCountWhenTheirDamageShowsAndTheirZdoGoes()
    {
        float kills = Stat("Total Kills");
        Humanoid boar = Monster("$enemy_boar", "$item_tusk");
        boar.m_nview = View(false);
        LocalPlayer.m_rightItem = Item("$item_spear");
        DamageText text = Spawn<DamageText>("DamageText");
        Vector3 point = new Vector3(5f, 0f, 5f), missed = new Vector3(6f, 0f, 5f);

        // The boar's view is owned by another peer, so both hits are held back and nothing is
        // counted yet.
        boar.Damage(Hit(LocalPlayer, 25f, point));
        boar.Damage(Hit(LocalPlayer, 0f, missed));
        Assert.Equal(0, Stat("$enemy_boar Attacks"));

        // A text showing zero damage at the missed point leaves that queued zero-damage hit
        // uncounted. The text showing 25 at the hit's point counts the 25-damage hit.
        text.AddInworldText(DamageText.TextType.Normal, missed, 10f, 0f, false);
        text.AddInworldText(DamageText.TextType.Normal, point, 10f, 25f, false);
        Assert.Equal(1, Stat("$enemy_boar (Level 1) with $item_spear Attacks"));
        Assert.Equal(25, Stat("$enemy_boar DamageDone"));

        ZDOMan zdoMan = new ZDOMan();
        // Destroying the same ZDO twice counts one kill, under the weapon of the counted hit.
        zdoMan.HandleDestroyedZDO(boar.m_nview.GetZDO().m_uid);
        zdoMan.HandleDestroyedZDO(boar.m_nview.GetZDO().m_uid);
        Assert.Equal(1, Stat("$enemy_boar with $item_spear Kills"));
        Assert.Equal(kills + 1, Stat("Total Kills"));
    }

    [Fact]
    public void HitsOnObjectsAnotherPeerOwnsCountWhenTheirDamageShowsAndTheirZdoGoes()
    {
        LocalPlayer.m_rightItem = Item("$item_pickaxe");
        DamageText text = Spawn<DamageText>("DamageText");
        TreeBase tree = Spawn<TreeBase>("Oak1(Clone)");
        TreeLog log = Spawn<TreeLog>("OakLog(Clone)");
        Destructible stump = Spawn<Destructible>("Stump");
        MineRock5 rock = Spawn<MineRock5>("Rock");
        rock.m_name = "$rock_copper";
        WearNTear wall = Spawn<WearNTear>("Wall");
        wall.m_piece = Spawn<Piece>("WallPiece");
        wall.m_piece.m_name = "$piece_stonewall";
        // Trees and logs are keyed by object name without "(Clone)", for example "Oak1(Clone)"
        // becomes "Oak1". The rock and the wall use their display names.
        var objects = new (ZNetView view, System.Action<HitData> damage, string name, string attacks, string destroyed)[]
        {
            (tree.m_nview = View(false), tree.Damage, "Oak1", "TreeAttacks", "TreesCut"),
            (log.m_nview = View(false), log.Damage, "OakLog", "ObjectAttacks", "ObjectsDestroyed"),
            (stump.m_nview = View(false), stump.Damage, "Stump", "ObjectAttacks", "ObjectsDestroyed"),
            (rock.m_nview = View(false), rock.Damage, "$rock_copper", "RockAttacks", "RocksMined"),
            (wall.m_nview = View(false), wall.Damage, "$piece_stonewall", "StructureAttacks", "StructuresDestroyed"),
        };

        for (int i = 0; i < objects.Length; i++)
        {
            var o = objects[i];
            // Each object gets its own point, so the damage text matches only that object's queued
            // hit.
            Vector3 point = new Vector3(i, 1f, 0f);
            o.damage(Hit(LocalPlayer, 30f, point));
            Assert.Equal(0, Stat(o.name + " " + o.attacks));
            text.AddInworldText(DamageText.TextType.Normal, point, 10f, 30f, false);
            Assert.Equal(1, Stat(o.name + " with $item_pickaxe " + o.attacks));
            // The damage key comes from the attack kind, for example TreeAttacks becomes
            // TreeDamageDone.
            Assert.Equal(30, Stat(o.name + " " + o.attacks.Replace("Attacks", "DamageDone")));
            new ZDOMan().HandleDestroyedZDO(o.view.GetZDO().m_uid);
            Assert.Equal(1, Stat(o.name + " " + o.destroyed));
        }
    }

    [Fact]
    public void QueuedHitsExpireAtTheCleanupThatRunsOncePerInterval()
    {
        // The stale hit is six seconds old. The last cleanup was eleven seconds ago, so the next
        // frame runs a cleanup.
        LocalHitCollector.LocalHit stale = new LocalHitCollector.LocalHit { Time = System.DateTime.Now.AddSeconds(-6) }, fresh = new LocalHitCollector.LocalHit();
        LocalHitCollector.Hits.AddRange(new[] { stale, fresh });
        LocalHitCollector.LastCleanup = System.DateTime.Now.AddSeconds(-11);

        MonoBehaviour.RunFrame(0f);

        Assert.DoesNotContain(stale, LocalHitCollector.Hits);
        Assert.Contains(fresh, LocalHitCollector.Hits);
        // The cleanup moved LastCleanup to the current time.
        Assert.True(LocalHitCollector.LastCleanup > System.DateTime.Now.AddSeconds(-1));
        // Removed so the fresh hit does not reach other tests.
        LocalHitCollector.Hits.Remove(fresh);
    }
}
