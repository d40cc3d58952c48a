/*
 * Keeps a list of lit campfires, refreshed at most once a second, and uses it to keep a position
 * out of, or route it around, a cylinder around each fire. Scan rebuilds the list from the scene
 * and puts the fire whose advanceToSegment is Beach into beach instead of the list. Protects and
 * Steer both call Scan first, so callers need no separate refresh. Reset forces the next call to
 * rescan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakStalker {
    internal sealed class CampfireWard {
        readonly List<Campfire> fires = new List<Campfire>();
        float nextScan;
        Campfire beach;
        internal void Scan() {
            if (Time.time < nextScan)
                return;
            nextScan = Time.time + 1f;
            fires.Clear();
            beach = null;
            foreach (var fire in UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)) {
                if (!fire)
                    continue;
                if (fire.advanceToSegment == Segment.Beach)
                    beach = fire;
                else if (fire.Lit)
                    fires.Add(fire);
            }
        }
        internal bool Protects(Vector3 point, float radius) {
            Scan();
            foreach (var fire in fires)
                if (fire && fire.Lit && Inside(point, fire.Center(), radius))
                    return true;
            return false;
        }
        /// <summary>
        /// Zone test: within 8 vertically and inside radius on the horizontal plane. Example:
        /// offset (3, 5, 4) with radius 6 gives 9 + 16 = 25 &lt; 36, so the point is inside.
        /// </summary>
        static bool Inside(Vector3 p, Vector3 fire, float radius) {
            var v = p - fire;
            return Mathf.Abs(v.y) < 8f && new Vector2(v.x, v.z).sqrMagnitude < radius * radius;
        }
        internal bool Steer(Vector3 position, Vector3 target, float radius, out Vector3 goal) {
            Scan();
            goal = target;
            foreach (var rawFire in fires) {
                if (!rawFire || !rawFire.Lit)
                    continue;
                var fire = rawFire.Center();
                var away = position - fire;
                away.y = 0;
                // Only the mover's height is checked against the 8-unit band, not the target's.
                if (Mathf.Abs(position.y - fire.y) >= 8f)
                    continue;
                // Already within radius+2: push out to radius+3 along the away direction at the
                // current height. If the mover sits on the fire's center, the direction from the
                // target is used instead, then Vector3.back.
                if (away.sqrMagnitude < (radius + 2f) * (radius + 2f)) {
                    if (away.sqrMagnitude < .01f) {
                        away = position - target;
                        away.y = 0;
                        if (away.sqrMagnitude < .01f)
                            away = Vector3.back;
                    }
                    goal = fire + away.normalized * (radius + 3f);
                    goal.y = position.y;
                    return true;
                }
                var direct = target - fire;
                direct.y = 0;
                var line = direct - away;
                // Closest point of the straight path to the fire, with all vectors relative to the
                // fire. Example: away (10,0,0) and direct (-10,0,0) give line (-20,0,0), along
                // 200/400 = 0.5, and closest at the center.
                var along = line.sqrMagnitude > .01f ? Mathf.Clamp01(-Vector3.Dot(away, line) / line.sqrMagnitude) : 0f;
                var closest = away + line * along;
                if (closest.sqrMagnitude < (radius + 2f) * (radius + 2f)) {
                    if (Inside(target, fire, radius)) {
                        goal = fire + away.normalized * (radius + 3f);
                        goal.y = position.y;
                        return true;
                    }
                    // Sidesteps perpendicular to the outward direction, flipped to point along the
                    // travel, plus a 2-unit push outward; the first fire that blocks decides the
                    // goal.
                    var outward = away.normalized;
                    var side = new Vector3(-outward.z, 0f, outward.x);
                    if (Vector3.Dot(side, line) < 0f)
                        side = -side;
                    goal = position + side * 6f + outward * 2f;
                    return true;
                }
            }
            return false;
        }
        internal void Reset() {
            fires.Clear();
            beach = null;
            nextScan = 0f;
        }
    }
}
