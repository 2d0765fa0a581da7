// Stand-in for the game's ShipControlls (sic): the helm of a ship, where a player takes the steering.
using UnityEngine;

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_ship";

    public Ship GetShip() => GetComponentInParent<Ship>();

    public string GetHoverText() => Localization.instance.Localize("$piece_ship_wheel\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => "$piece_ship_wheel";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || !player || player.IsDead() || !GetShip()) return false;
        player.StartShipControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
