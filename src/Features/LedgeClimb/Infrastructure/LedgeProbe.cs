using GrabAndClimbIt.Core;
using GrabAndClimbIt.Features.LedgeClimb.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GrabAndClimbIt.Features.LedgeClimb.Infrastructure;

/// <summary>
/// Measures the thing the player is walking at - from nothing but what is solid and
/// how tall it is: a forward ray for the wall, a ray at reach height for a wall that
/// goes on, downward rays for the top and a capsule check for headroom on it.
/// </summary>
internal static class LedgeProbe
{
    /// <summary>Knee height - a wall is where this ray meets something.</summary>
    private const float KneeHeight = 0.6f;

    /// <summary>
    /// Lifts the tall-wall ray and the start of the downward rays above the player's reach. With a
    /// reach of 1.5 m they both sit at 1.65 m.
    /// </summary>
    private const float AboveReach = 0.15f;
    /// <summary>
    /// Slack added to both forward rays. The knee ray runs MaxWallDistance + 0.5; the tall-wall ray
    /// runs the wall depth + 0.5.
    /// </summary>
    private const float WallMargin = 0.5f;

    /// <summary>A standing player's capsule, used for the headroom check on the top.</summary>
    private const float StandRadius = 0.3f;
    /// <summary>
    /// The capsule's sphere centres sit 0.3 and 1.5 above its base, so it spans the full 1.8 m.
    /// </summary>
    private const float StandHeight = 1.8f;

    /// <summary>Between a measured top and the capsule's lower sphere.</summary>
    private const float SkinAboveTop = 0.05f;

    /// <summary>How far below <see cref="LedgeGeometry.TopPoint"/> the wall's line is
    /// read.</summary>
    private const float LipBelowTop = 0.08f;

    // The lip ray reaches this much past the top point; the ground ray starts this much above the feet.
    private const float LipMargin = 0.1f;

    /// <summary>How far to look for ground - beyond this there is no ledge, only a drop.</summary>
    private const float MaxGroundDrop = 6f;

    /// <summary>
    /// Every query here ignores trigger colliders, so volumes that only detect never count as a
    /// wall or a top.
    /// </summary>
    private const QueryTriggerInteraction NoTriggers = QueryTriggerInteraction.Ignore;


    /// <summary>Every query in this file, one mask: scenery, pieces, terrain and
    /// vehicles. It does not include character layers: ledge geometry is scenery,
    /// never a player or a monster.</summary>
    private static int s_mask;

    private static int Mask
    {
        get
        {
            // Zero means not yet looked up. If none of the named layers exists, the mask stays 0,
            // is looked up again on every access, and no query can hit anything.
            if (s_mask == 0)
            {
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            return s_mask;
        }
    }


    /// <summary>How tall the ground is under <paramref name="feet"/>, read by a
    /// straight-down ray. <see cref="MaxGroundDrop"/> is the cap.</summary>
    internal static float HeightAboveGround(Vector3 feet)
    {
        // Starts 0.1 above the feet so ground level with them is still hit. Length 6.1 reaches
        // exactly MaxGroundDrop below the feet. A miss returns 6, and ground above the feet reads
        // 0.
        float result = Physics.Raycast(feet + (Vector3.up * LipMargin), Vector3.down, out var ground, MaxGroundDrop + LipMargin, Mask, NoTriggers)
            ? Mathf.Max(0f, feet.y - ground.point.y)
            : MaxGroundDrop;
        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.HeightAboveGround", RuleLog.StatusSeconds, $"LedgeProbe.HeightAboveGround: returns {result:0.00}m - feet={feet:F2}"); }

        return result;
    }


    /// <summary>
    /// The wall's face just below the top: a forward ray from the feet at that height
    /// toward the top point. When it meets something, its hit and flattened normal
    /// replace the knee hit and the wall normal; otherwise the knee hit is kept.
    /// </summary>
    private static Vector3 Lip(
        Vector3 feet, Vector3 topPoint, Vector3 inward,
        Vector3 kneeHit, ref Vector3 normal)
    {
        // Level with the top minus 0.08 m; a top at 1.20 m is swept at 1.12 m, from above the
        // feet.
        var sweepFrom = new Vector3(feet.x, topPoint.y - LipBelowTop, feet.z);
        // How far the top point lies ahead along the ray, plus 0.1. When that is 0 or less no ray
        // is cast and the knee hit stands.
        float reach = Vector3.Dot(topPoint - sweepFrom, inward) + LipMargin;
        var lipPoint = kneeHit;
        if (reach > 0 && Physics.Raycast(sweepFrom, inward, out var hit, reach, Mask, NoTriggers))
        {
            lipPoint = hit.point;
            // A vertical hit normal keeps the wall normal already in hand.
            normal = Flat(hit.normal, normal);
        }

        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Lip", RuleLog.StatusSeconds, $"LedgeProbe.Lip: returns {lipPoint:F2} - knee hit {kneeHit:F2}, reach {reach:0.00}m"); }
        return lipPoint;
    }


    /// <summary>
    /// Whether a standing player's capsule fits on top of the ledge: a lintel beam or
    /// overhang above the top means the cap is not something a player can stand on.
    /// </summary>
    private static bool HeadroomFree(RaycastHit top)
    {
        // Added to both sphere centres, so the whole capsule is lifted. With 0.05 it spans 0.05 to
        // 1.85 m above the top point.
        float foot = LedgeRules.StandClearance(top.normal.y, StandRadius, SkinAboveTop);
        bool result = !Physics.CheckCapsule(
            top.point + (Vector3.up * (StandRadius + foot)),
            top.point + (Vector3.up * (StandHeight - StandRadius + foot)), StandRadius, Mask, NoTriggers);
        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.HeadroomFree", RuleLog.StatusSeconds, $"LedgeProbe.HeadroomFree: returns {result} - top {top.point:F2}, clearance {foot:0.00}m"); }

        return result;
    }


    /// <summary>
    /// Reads the ledge in front of the player: a forward ray at knee height meets the
    /// wall; a ray at reach height tells a wall that goes on higher; downward rays
    /// behind the wall find the top; the lip ray refines the wall's line; a capsule
    /// check tells whether the top has headroom.
    /// </summary>
    internal static LedgeShape Read(
        Vector3 feet, Vector3 direction, float reachAboveFeet,
        in LedgeLimits limits, out LedgeGeometry geometry)
    {
        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Read", RuleLog.StatusSeconds, $"LedgeProbe.Read(feet={feet:F2}, direction={direction:F2}, reach={reachAboveFeet:0.00}m, " + $"limits={limits})"); }

        // Every early return leaves this default; only a read that finds a top fills it.
        geometry = default;
        // A straight-up or straight-down direction falls back to world forward.
        var inward = Flat(direction, Vector3.forward);
        // Knee height for the wall; the top is looked for from just above the player's reach.
        if (!Physics.Raycast(feet + (Vector3.up * KneeHeight), inward, out var wall, limits.MaxWallDistance + WallMargin, Mask, NoTriggers))
        {
            var noWall = new LedgeShape(false, 0f, 0f, 0f, false);
            if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Read:result", RuleLog.StatusSeconds, $"LedgeProbe.Read: returns {noWall} - " + "no wall at knee height"); }

            return noWall;
        }

        // From here on, rays follow the wall's own face rather than the player's heading. A
        // vertical hit normal falls back to facing the player.
        var normal = Flat(wall.normal, -inward);
        var intoWall = -normal;
        // Measured along the player's heading, not into the wall.
        float depth = Vector3.Dot(wall.point - feet, inward);
        float stand = reachAboveFeet + AboveReach;
        // A wall that goes on above standing reach is not something the player can
        // reach the top of.
        if (Physics.Raycast(feet + (Vector3.up * stand), intoWall, depth + WallMargin, Mask, NoTriggers))
        {
            // An infinite height marks a wall whose top is out of reach.
            var tallWall = new LedgeShape(true, depth, float.PositiveInfinity, 0f, false);
            if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Read:result", RuleLog.StatusSeconds, $"LedgeProbe.Read: returns {tallWall} - " + $"the wall goes on above {stand:0.00}m"); }

            return tallWall;
        }

        // Rays start at feet + stand and are stand long, so they stop at foot level; a top below
        // the feet is never found.
        if (!FindTop(wall.point, intoWall, feet.y + stand, stand, limits.MinTopNormalY, out var top, out float topDepth))
        {
            var noTop = new LedgeShape(true, depth, 0f, 0f, false);
            if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Read:result", RuleLog.StatusSeconds, $"LedgeProbe.Read: returns {noTop} - no top behind the wall"); }

            return noTop;
        }

        // Can overwrite normal, so it must run before the geometry is built from it.
        var lipPoint = Lip(feet, top.point, intoWall, wall.point, ref normal);
        // The lip is never reported nearer than the knee-height wall.
        float lip = Mathf.Max(depth, Vector3.Dot(lipPoint - feet, intoWall));
        bool standable = HeadroomFree(top);
        geometry = new LedgeGeometry(lipPoint, normal, top.point);
        var result = new LedgeShape(true, lip, top.point.y - feet.y, top.normal.y, standable);
        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Read:found", RuleLog.StatusSeconds, $"LedgeProbe.Read: returns {result} - top at depth {topDepth:0.00}m, lip {lipPoint:F2}, knee " + $"wall {depth:0.00}m, headroom {standable}"); }

        return result;
    }


    /// <summary>
    /// How far behind the wall the top is looked for, nearest first.
    /// </summary>
    private static readonly float[] TopDepths =
    {
        0.25f, 0.4f, 0.55f, 0.7f, 0.85f, 1.0f,
    };

    /// <summary>
    /// Finds what stands behind the wall: the first candidate whose hit is walkable,
    /// or else the first candidate that hits anything at all, returned with the hit.
    /// </summary>
    /// <param name="wallPoint">Where the forward ray hit the wall.</param>
    /// <param name="inward">The flat direction into the wall.</param>
    /// <param name="fromY">The height the downward rays start at.</param>
    /// <param name="length">How far the downward rays reach.</param>
    /// <param name="minNormalY">A top only stops the search when its slope lets a player stand on it.</param>
    /// <param name="top">The hit chosen as the top.</param>
    /// <param name="depth">How far behind the wall point the chosen top was read.</param>
    private static bool FindTop(
        Vector3 wallPoint, Vector3 inward, float fromY, float length, float minNormalY,
        out RaycastHit top, out float depth)
    {
        top = default;
        depth = 0f;
        bool anything = false;
        foreach (float d in TopDepths)
        {
            var from = wallPoint + (inward * d);
            from.y = fromY;
            if (Physics.Raycast(from, Vector3.down, out var down, length, Mask, NoTriggers))
            {
                // A steep face still answers: the wall has a top, it is just
                // unwalkable - keep it, and give the next candidate its chance.
                if (!anything)
                {
                    // Only the first hit is kept as the fallback; later steep hits do not replace
                    // it.
                    top = down;
                    depth = d;
                    anything = true;
                }

                // A walkable hit replaces the fallback and ends the search. If none is walkable,
                // the nearest hit is returned with true.
                if (down.normal.y >= minNormalY)
                {
                    top = down;
                    depth = d;
                    break;
                }
            }
        }

        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.FindTop", RuleLog.StatusSeconds, $"LedgeProbe.FindTop: returns {anything} - top={(anything ? top.point.ToString("F2") : "<none>")}, " + $"normalY={(anything ? top.normal.y.ToString("0.00") : "-")}, depth={depth:0.00}m"); }

        return anything;
    }


    /// <summary>
    /// Reads a vector as a flat direction, substituting a fallback when it has no
    /// horizontal component.
    /// </summary>
    /// <param name="v">The vector to flatten.</param>
    /// <param name="fallback">The direction returned when <paramref name="v" /> has no horizontal component.</param>
    private static Vector3 Flat(Vector3 v, Vector3 fallback)
    {
        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Flat", RuleLog.StatusSeconds, $"LedgeProbe.Flat(v={v}, fallback={fallback})"); }

        v.y = 0f;
        // A squared threshold of 0.0001 means a horizontal length under 0.01.
        var result = v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
        if (RuleLog.IsOn()) { ModLog.Every("LedgeProbe.Flat:67", RuleLog.StatusSeconds, $"LedgeProbe.Flat: returns {result} (line 67)"); }

        return result;
    }
}
