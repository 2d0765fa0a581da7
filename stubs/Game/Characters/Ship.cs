// Stand-in for the game's Ship: a boat floating at the water line, with seats and a helm, that sails
// where its helmsman steers.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_ships = new List<Ship>();

    // The hull's volume: what is inside it counts as aboard.
    public BoxCollider m_floatCollider;
    public float m_sailSpeed = 6f;
    public float m_turnSpeed = 30f;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_sailing;
    private Vector3 m_sailTarget;

    private void Awake()
    {
        s_ships.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        // The water holds it up, not the sea floor.
        if (m_body) m_body.useGravity = false;
    }

    private void OnDestroy()
    {
        s_ships.Remove(this);
    }

    // The ship the local player steers, else the one it stands in.
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (!player) return null;
        Ship controlled = player.GetControlledShip();
        return controlled ? controlled : ShipAt(player.transform.position);
    }

    public bool IsPlayerInBoat(Player player) => InVolume(player.transform.position);

    // Inside the hull's box across, and from its bottom to a little above the deck.
    public bool InVolume(Vector3 point)
    {
        if (!m_floatCollider) return false;
        Transform t = m_floatCollider.transform;
        Vector3 local = t.InverseTransformPoint(point) - m_floatCollider.center;
        Vector3 half = m_floatCollider.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y >= -half.y && local.y <= half.y + 3f;
    }

    public static Ship ShipAt(Vector3 point)
    {
        foreach (Ship ship in s_ships)
        {
            if (ship && ship.InVolume(point)) return ship;
        }
        return null;
    }

    public static int CountVolumesAt(Vector3 point)
    {
        int count = 0;
        foreach (Ship ship in s_ships)
        {
            if (ship && ship.InVolume(point)) count++;
        }
        return count;
    }

    // Host-facing: the helmsman's course. Sailing needs someone at the helm.
    public void SailTo(Vector3 target)
    {
        m_sailTarget = target;
        m_sailing = true;
    }

    public bool IsSailing() => m_sailing;

    private bool HasHelmsman()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player && player.GetControlledShip() == this) return true;
        }
        return false;
    }

    private void FixedUpdate()
    {
        if (!m_body || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : transform.position.y;
        Vector3 vel = Vector3.zero;
        vel.y = (water - transform.position.y) * 2f;
        Vector3 to = m_sailTarget - transform.position;
        to.y = 0f;
        if (m_sailing && to.magnitude < 2f) m_sailing = false;
        if (m_sailing && HasHelmsman())
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to.normalized), m_turnSpeed * Time.fixedDeltaTime);
            Vector3 forward = transform.forward;
            forward.y = 0f;
            vel += forward.normalized * m_sailSpeed;
        }
        m_body.linearVelocity = vel;
    }
}
