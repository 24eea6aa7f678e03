/*
 * Chat commands drive a sample NPC and his quest: each resolves a player, then acts on the
 * villager looked up by the fixed Guid by teleporting or spawning him, reporting his and the
 * quest's state, setting follow or stay, or giving items. The commands share no state beyond the
 * two constants. Follow and stay only act on a Tobin already in the world, which the here command
 * can provide.
 */
using System;
using System.Threading.Tasks;
using Kiln;

namespace NpcSample;

/// <summary>
/// A sample of the modding that players and villagers have: an NPC, Tobin, who gives the
/// sample's quest, with commands to bring him near, make him follow or stay, show his and the
/// quest's state, and hand out the Twigs the quest asks for and its reward, Tobin's Whistle.
/// </summary>
public sealed class NpcSampleMod : Mod
{
    /// <summary>
    /// The same Guid serves both for Villagers.Find lookups and as what Spawn.Entity spawns.
    /// </summary>
    private static readonly Guid Tobin = new Guid("299d68c5-10b9-4af9-91e0-194b308ee461");
    private const string Id = "npcsample";

    /// <summary>
    /// Prefers the command source's player; if the source has none, falls back to the first entry
    /// of Players.All, and returns None when that is empty.
    /// </summary>
    private static EntityId PlayerOf(CommandContext c)
    {
        var self = c.Source.Player;
        if (!self.IsNone) return self;
        foreach (var p in Players.All) return p.Entity;
        return EntityId.None;
    }

    [Command("npcsample here", Description = "brings Tobin next to you (he is unlocked for this world); his quest's marker finds its own place near him", Permission = CommandPermission.Anyone)]
    private async Task Here(CommandContext c)
    {
        var me = PlayerOf(c);
        if (me.IsNone || World.Position(me) is not { } at)
        {
            c.Reply("no player in game");
            return;
        }

        // When the native data has no such knowledge id, the command stops before granting, moving
        // or spawning anything.
        if (NativeQuests.KnowledgeId(Id, "tobin_met") is not { } met)
        {
            c.Reply("the native build has no npcsample data: see kiln.log (\"knowledge: native:\")");
            return;
        }
        // The grant comes before Tobin is placed, and five scheduler ticks are awaited in between.
        await Knowledge.World.Grant(met, 1);

        for (var i = 0; i < 5; i++) await Context.Scheduler.NextTick();

        // Same height, 3 along X and 1 along Z from the player, so a player at (10, 64, 20) gets
        // Tobin at (13, 64, 21).
        var spot = new WorldPosition(at.X + 3, at.Y, at.Z + 1);
        // An existing Tobin is only moved, so the quest marker is bound only on the spawn path.
        if (Villagers.Find(Tobin) is { } tobin)
        {
            tobin.Teleport(spot, 180f);
        }
        else
        {
            var tobinEntity = await Spawn.Entity(Tobin, spot, 180f, new SpawnOptions { Flags = SpawnFlags.Instanced });
            // His quest's marker over his own head.
            Quests.BindNpc("npcsample:tobin", tobinEntity);
        }

        var report = $"Tobin is at ({spot.X:F0}, {spot.Y:F0}, {spot.Z:F0}); talk to him";
        c.Reply(report);
        Log.Info("npcsample: " + report);
    }

    [Command("npcsample status", Description = "what the sample's quest and NPC are doing", Permission = CommandPermission.Anyone)]
    private string Status(CommandContext c)
    {
        var me = PlayerOf(c);
        var villager = Villagers.Find(Tobin);
        // The quest's status is queried only when a player was found.
        var quest = me.IsNone ? "no player" : Quests.StatusOf("npcsample:tobin_kindling", QuestHolder.Of(me)).ToString();
        return
            $"Tobin: {(villager is null ? "not in the world" : villager.ToString())}; " +
            $"unlocked {Knowledge.FindNpc("Kiln_NpcSample_Tobin")?.Unlocked}; quest {quest}";
    }

    [Command("npcsample follow", Description = "Tobin follows you (Villagers.Follow)", Permission = CommandPermission.Anyone)]
    private string Follow(CommandContext c)
    {
        var me = PlayerOf(c);
        if (Villagers.Find(Tobin) is not { } tobin || me.IsNone) return "no Tobin or no player";
        tobin.Follow(me, 4, 40);
        return $"{tobin} follows {me}";
    }

    [Command("npcsample stay", Description = "Tobin stays where he stands; that becomes his home (Villagers.Stay)", Permission = CommandPermission.Anyone)]
    private string Stay()
    {
        if (Villagers.Find(Tobin) is not { } tobin) return "no Tobin";
        tobin.Stay();
        return $"{tobin} stays";
    }

    [Command("npcsample twigs", Description = "gives you 3 Twigs (what the quest asks for)", Permission = CommandPermission.Anyone)]
    private async Task Twigs(CommandContext c)
    {
        var me = PlayerOf(c);
        if (me.IsNone)
        {
            c.Reply("no player in game");
            return;
        }

        // The reply is the give call's result as text, whatever it reports.
        c.Reply((await Items.Give(me, "Material_T1_Twigs", 3)).ToString());
    }

    [Command("npcsample whistle", Description = "gives you Tobin's Whistle (the quest's reward: his summon tool)", Permission = CommandPermission.Anyone)]
    private async Task Whistle(CommandContext c)
    {
        var me = PlayerOf(c);
        if (me.IsNone)
        {
            c.Reply("no player in game");
            return;
        }

        c.Reply((await Items.Give(me, "Kiln_NpcSample_TobinTool", 1)).ToString());
    }

}
