// Stand-in for the CitiesV2 mod: only the two methods looked up and patched by reflection, with plain bodies.
// LoadRoom puts the room into the game's caches, as loading a room does.
using System.Runtime.CompilerServices;

public static class RoomLoader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadRoom(string name)
    {
        var tb = Toolbox.Instance;
        if (tb == null) return;
        var room = new RoomClassPreset { presetName = name };
        var type = Il2CppSystem.Type.From(typeof(RoomClassPreset));
        if (!tb.resourcesCache.TryGetValue(type, out var rooms)) tb.resourcesCache.Add(type, rooms = new());
        rooms.Add(name, room);
        tb.furnitureRoomTypeRef.Add(room, new());
    }
}

public static class BuildingLoader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Postfix() { }
}
