// Stand-in for the CitiesV2 mod: only the two methods looked up and patched by reflection, with plain bodies.
using System.Runtime.CompilerServices;

public static class RoomLoader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadRoom(string name) { }
}

public static class BuildingLoader
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Postfix() { }
}
