// A plain stand-in for the Kiln host program: what the mod calls, and Main, which starts the mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Kiln;

public abstract class Mod
{
    protected static class Context
    {
        public static class Scheduler
        {
            public static Task NextTick() => Task.Delay(50);
        }
    }
}

public enum CommandPermission { Anyone }

public sealed class CommandAttribute(string name) : Attribute
{
    public string Name => name;
    public string? Description { get; set; }
    public CommandPermission Permission { get; set; }
}

public sealed record CommandSource(EntityId Player);

public sealed record CommandContext(CommandSource Source)
{
    public void Reply(string text) => Console.WriteLine(text);
}

public readonly record struct EntityId(int Value)
{
    public static EntityId None => default;
    public bool IsNone => Value == 0;
    public override string ToString() => "#" + Value;
}

public readonly record struct WorldPosition(double X, double Y, double Z)
{
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public sealed record Player(EntityId Entity);

public static class Players
{
    public static readonly List<Player> All = new();
}

public static class World
{
    internal static readonly Dictionary<EntityId, WorldPosition> At = new();
    public static WorldPosition? Position(EntityId entity) => At.TryGetValue(entity, out var at) ? at : null;

    internal static EntityId Add(WorldPosition at)
    {
        var entity = new EntityId(At.Count + 1);
        At[entity] = at;
        return entity;
    }
}

public static class Log
{
    public static void Info(string line) => File.AppendAllText("kiln.log", line + "\n");
}

internal sealed record NativeData(string Id, string[] Knowledge, Dictionary<string, string> UnlockedBy, Dictionary<string, string> Giver);

public static class NativeQuests
{
    internal static NativeData? Data;

    public static string? KnowledgeId(string mod, string name)
    {
        if (Data?.Id == mod && Data.Knowledge.Contains(name)) return name;
        Log.Info($"knowledge: native: no {mod}:{name}");
        return null;
    }
}

public sealed class Npc(string unlockedBy)
{
    public bool Unlocked => Knowledge.World.Held.ContainsKey(unlockedBy);
}

public static class Knowledge
{
    public static class World
    {
        internal static readonly Dictionary<string, int> Held = new();

        public static Task Grant(string id, int amount) => Task.FromResult(Held[id] = Held.GetValueOrDefault(id) + amount);
    }

    public static Npc? FindNpc(string name) => NativeQuests.Data?.UnlockedBy.GetValueOrDefault(name) is { } by ? new Npc(by) : null;
}

public enum SpawnFlags { Instanced }

public sealed record SpawnOptions(SpawnFlags Flags = SpawnFlags.Instanced);

public static class Spawn
{
    public static Task<EntityId> Entity(Guid guid, WorldPosition at, float yaw, SpawnOptions options)
    {
        var entity = World.Add(at);
        Villagers.All[guid] = new Villager(entity);
        return Task.FromResult(entity);
    }
}

public sealed class Villager(EntityId entity)
{
    private string doing = "idle";

    public void Teleport(WorldPosition at, float yaw) => World.At[entity] = at;
    public void Follow(EntityId target, float near, float far) => doing = $"following {target} within {near}-{far}";
    public void Stay() => doing = $"home {World.Position(entity)}";
    public override string ToString() => $"{entity} at {World.Position(entity)}, {doing}";
}

public static class Villagers
{
    internal static readonly Dictionary<Guid, Villager> All = new();
    public static Villager? Find(Guid guid) => All.GetValueOrDefault(guid);
}

public enum QuestStatus { Unknown, NotGiven, Offered }

public sealed record QuestHolder(EntityId Entity)
{
    public static QuestHolder Of(EntityId entity) => new(entity);
}

public static class Quests
{
    private static readonly Dictionary<string, EntityId> Bound = new();

    public static void BindNpc(string key, EntityId entity) => Bound[key] = entity;

    public static QuestStatus StatusOf(string quest, QuestHolder holder) =>
        NativeQuests.Data?.Giver.GetValueOrDefault(quest) is not { } giver ? QuestStatus.Unknown
        : Bound.ContainsKey(giver) ? QuestStatus.Offered : QuestStatus.NotGiven;
}

public sealed record ItemGiven(string Item, int Count, int Held)
{
    public override string ToString() => $"gave {Count} {Item}, {Held} held";
}

public static class Items
{
    private static readonly Dictionary<(EntityId, string), int> Held = new();

    public static Task<ItemGiven> Give(EntityId entity, string item, int count) =>
        Task.FromResult(new ItemGiven(item, count, Held[(entity, item)] = Held.GetValueOrDefault((entity, item)) + count));
}

public static class Host
{
    public static async Task Main(string[] args)
    {
        var data = Path.ChangeExtension(args[0], ".json");
        if (File.Exists(data)) NativeQuests.Data = JsonSerializer.Deserialize<NativeData>(File.ReadAllText(data), JsonSerializerOptions.Web);
        var mod = Activator.CreateInstance(Assembly.LoadFrom(args[0]).GetTypes().First(t => t.IsSubclassOf(typeof(Mod))))!;
        var commands = mod.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(m => m.IsDefined(typeof(CommandAttribute))).ToDictionary(m => m.GetCustomAttribute<CommandAttribute>()!.Name);
        if (args[1..].Select(double.Parse).ToArray() is [var x, var y, var z]) Players.All.Add(new Player(World.Add(new(x, y, z))));

        while (Console.ReadLine() is { } line)
        {
            // The console has no player of its own.
            var result = commands.TryGetValue(line, out var method)
                ? method.Invoke(mod, method.GetParameters().Length == 0 ? [] : [new CommandContext(new(EntityId.None))])
                : "unknown command: " + line;
            if (result is Task task) await task;
            else Console.WriteLine(result);
        }
    }
}
