using UnityEngine;

namespace Mivovia
{
    /// <summary>
    /// Leads a moving target with a thrown weapon, arcing the throw when
    /// gravity acts on it.
    /// </summary>
    internal static class Ballistics
    {
        /// <summary>
        /// Each pass leads the target by the flight time to the previous guess, refining the aim
        /// point.
        /// </summary>
        private const int LeadPasses = 2;
        private const float FortyFiveDegrees = 0.7853982f;

        /// <returns>
        /// A unit vector to throw along: the lowest arc that reaches the led
        /// target, or 45 degrees up when no arc reaches it.
        /// </returns>
        public static Vector3 Aim(Vector3 from, Character target, float speed,
            float gravity)
        {
            Vector3 tv = target.GetVelocity();
            // Only horizontal motion is led; jumps and falls are ignored.
            tv.y = 0.0f;

            Vector3 point = target.GetCenterPoint();
            for (int i = 0; i < LeadPasses; i++)
            {
                // speed must be non-zero.
                float time = Vector3.Distance(from, point) / speed;
                point = target.GetCenterPoint() + tv * time;
            }

            Vector3 delta = point - from;
            Vector3 flat = new Vector3(delta.x, 0.0f, delta.z);
            float dist = flat.magnitude;
            // With next to no gravity, or the target almost straight above or below, aim straight
            // at it.
            if (gravity <= 0.01f || dist < 0.5f)
            {
                return delta.normalized;
            }

            // The lowest throw that reaches, measured from the level.
            float dy = delta.y;
            float v2 = speed * speed;
            // tan a = (v² ± √(v⁴ − g(g·x² + 2·y·v²))) / (g·x). The minus sign gives the lower arc,
            // and a negative root means out of reach. For example, speed 20, gravity 10, dist 20,
            // dy 0: root 120000, tan a ≈ 0.268, a ≈ 15°.
            float root = v2 * v2 - gravity
                * (gravity * dist * dist + 2.0f * dy * v2);
            float angle = root < 0.0f
                ? FortyFiveDegrees
                : Mathf.Atan((v2 - Mathf.Sqrt(root)) / (gravity * dist));

            Vector3 direction = flat / dist;
            // Unit length, since direction is a horizontal unit vector and cos² + sin² = 1.
            return direction * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
        }
    }
}
