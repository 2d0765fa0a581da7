// Stand-in for the game's StoreGui: here only its static check whether a screen takes the player's input.
using System.Runtime.CompilerServices;

public class StoreGui
{
    // There is no trader, so only the other screens count. NoInlining: Harmony patches it, and an inlined copy
    // would skip the patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible()
    {
        return InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
    }
}
