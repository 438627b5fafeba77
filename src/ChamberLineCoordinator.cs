/*
 * Keeps the line controllers attached to one chamber in step with that chamber's position and
 * visibility. Non-blind chambers ask each attached line for a geometry rebuild. Blind chambers
 * first find and rebuild their core line at once, then do the same for the other lines. The class
 * also switches arrow and overlay visuals, spaces neighbouring blind points along straight
 * segments through a recursive walk, and joins two lines that meet at an endpoint node into one
 * line while destroying the other. Every operation reads the `chamber` field, which `Awake` sets
 * and `Bind` can replace.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(ChamberProperties))]
public class ChamberLineCoordinator : MonoBehaviour
{
    /// <summary>
    /// The chamber whose `LineControllers` list every public method walks; `Bind` can point the
    /// coordinator at a different chamber than the one it sits on.
    /// </summary>
    private ChamberProperties chamber;
    private UIServiceHub app;

    private void Awake()
    {
        chamber = GetComponent<ChamberProperties>();
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    /// <summary>
    /// Replaces the chamber, and looks up the hub only when it is still null, so a reference
    /// already found in `Awake` is kept.
    /// </summary>
    public void Bind(ChamberProperties owner)
    {
        chamber = owner;
        if (app == null)
        {
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        }
    }

    /// <summary>
    /// `refreshVisuals` feeds both rebuild flags. Non-blind chambers only request rebuilds line by
    /// line, while blind chambers go through the core-first path.
    /// </summary>
    public void NotifyPositionChanged(bool refreshVisuals = false)
    {
        if (chamber == null || chamber.LineControllers == null) return;

        if (chamber.ChamberBlind)
        {
            RefreshBlindGeometry(refreshVisuals);
            return;
        }

        for (int i = 0; i < chamber.LineControllers.Count; i++)
        {
            lineController line = chamber.LineControllers[i];
            if (line == null) continue;
            line.RequestGeometryRebuild(rebuildPoints: refreshVisuals, refreshNewLine: refreshVisuals);
        }
    }

    /// <summary>
    /// The core line is rebuilt immediately and then skipped in the loop, so it is not also sent a
    /// request.
    /// </summary>
    private void RefreshBlindGeometry(bool refreshVisuals)
    {
        lineController core = ResolveCoreLine();
        if (core != null)
        {
            core.RebuildGeometryNow(rebuildPoints: refreshVisuals, refreshNewLine: refreshVisuals);
        }

        for (int i = 0; i < chamber.LineControllers.Count; i++)
        {
            lineController line = chamber.LineControllers[i];
            if (line == null || line == core) continue;
            line.RequestGeometryRebuild(rebuildPoints: refreshVisuals, refreshNewLine: refreshVisuals);
        }
    }

    /// <summary>
    /// Like `NotifyPositionChanged`, but every line rebuilds immediately and visuals default to on.
    /// A core line is looked up only for blind chambers, so for other chambers no line is skipped.
    /// </summary>
    public void RefreshConnectedGeometryNow(bool refreshVisuals = true)
    {
        if (chamber == null || chamber.LineControllers == null) return;

        lineController core = chamber.ChamberBlind ? ResolveCoreLine() : null;
        if (core != null)
        {
            core.RebuildGeometryNow(rebuildPoints: refreshVisuals, refreshNewLine: refreshVisuals);
        }

        for (int i = 0; i < chamber.LineControllers.Count; i++)
        {
            lineController line = chamber.LineControllers[i];
            if (line == null || line == core) continue;
            line.RebuildGeometryNow(rebuildPoints: refreshVisuals, refreshNewLine: refreshVisuals);
        }
    }

    /// <summary>
    /// Picks a line in this order: first the line whose code equals `blindTargetCoreLineCode` (the
    /// primary line is checked before the list), then the primary line, then the first listed line
    /// whose dots contain this chamber. For example, a stored code that matches no line falls
    /// through to `chamber.line`. Returns null when nothing qualifies.
    /// </summary>
    public lineController ResolveCoreLine()
    {
        if (chamber == null) return null;

        if (!string.IsNullOrEmpty(chamber.blindTargetCoreLineCode))
        {
            if (chamber.line != null && chamber.line.code == chamber.blindTargetCoreLineCode)
                return chamber.line;

            if (chamber.LineControllers != null)
            {
                for (int i = 0; i < chamber.LineControllers.Count; i++)
                {
                    lineController candidate = chamber.LineControllers[i];
                    if (candidate != null && candidate.code == chamber.blindTargetCoreLineCode)
                        return candidate;
                }
            }
        }

        if (chamber.line != null) return chamber.line;
        if (chamber.LineControllers == null) return null;

        for (int i = 0; i < chamber.LineControllers.Count; i++)
        {
            lineController candidate = chamber.LineControllers[i];
            if (candidate != null && candidate.dots != null && candidate.dots.Contains(chamber))
                return candidate;
        }

        return null;
    }

    public void HideConnectedVisuals()
    {
        if (chamber == null || chamber.LineControllers == null) return;

        for (int i = 0; i < chamber.LineControllers.Count; i++)
        {
            HideLineVisuals(chamber.LineControllers[i]);
        }
    }

    /// <summary>
    /// Always rebuilds points and the new line before reactivating the arrow renderer and overlays,
    /// whatever flags other callers use, because hiding cleared the arrows.
    /// </summary>
    public void ShowConnectedVisuals()
    {
        if (chamber == null || chamber.LineControllers == null) return;

        for (int i = 0; i < chamber.LineControllers.Count; i++)
        {
            lineController line = chamber.LineControllers[i];
            if (line == null) continue;

            line.RebuildGeometryNow(rebuildPoints: true, refreshNewLine: true);

            if (line.arrowlinerenderer != null)
            {
                line.arrowlinerenderer.gameObject.SetActive(true);
            }

            if (line.AddOverlaysScript != null)
            {
                line.AddOverlaysScript.SetOverlaysActive(true);
            }
        }
    }

    /// <summary>
    /// Arrows are cleared before the renderer's object is deactivated. Null lines are ignored, so
    /// `HideConnectedVisuals` can pass list entries unchecked.
    /// </summary>
    public void HideLineVisuals(lineController line)
    {
        if (line == null) return;

        if (line.arrowlinerenderer != null)
        {
            line.arrowlinerenderer.ClearArrows();
            line.arrowlinerenderer.gameObject.SetActive(false);
        }

        if (line.AddOverlaysScript != null)
        {
            line.AddOverlaysScript.SetOverlaysActive(false);
        }
    }

    /// <summary>
    /// Each call starts a fresh visited set, so a chamber can be adjusted again by a later call.
    /// </summary>
    public void AdjustNeighbourBlindPoints(float minSpacing = 5f)
    {
        AdjustNeighbourBlindPointsInternal(chamber, new HashSet<ChamberProperties>(), minSpacing);
    }

    /// <summary>
    /// A failed `visited.Add` returns at once, so each chamber is processed at most once per walk
    /// even when lines form loops. Blind lines and lines with fewer than two dots are skipped.
    /// </summary>
    private void AdjustNeighbourBlindPointsInternal(ChamberProperties movedDot, HashSet<ChamberProperties> visited, float minSpacing)
    {
        if (movedDot == null || !visited.Add(movedDot) || movedDot.LineControllers == null) return;

        for (int lineIndex = 0; lineIndex < movedDot.LineControllers.Count; lineIndex++)
        {
            lineController line = movedDot.LineControllers[lineIndex];
            if (line == null || line.blindline || line.dots == null || line.dots.Count < 2) continue;

            int movedIndex = line.dots.IndexOf(movedDot);
            if (movedIndex < 0) continue;

            // Step -1 walks toward the start of the dot list and +1 toward the end. Each direction
            // keeps moving outward through consecutive blind dots, and stops at a non-blind or
            // already visited dot or when no dot lies beyond.
            for (int step = -1; step <= 1; step += 2)
            {
                int neighbourIndex = movedIndex + step;
                while (neighbourIndex >= 0 && neighbourIndex < line.dots.Count)
                {
                    ChamberProperties neighbourBlind = line.dots[neighbourIndex];
                    if (neighbourBlind == null || !neighbourBlind.ChamberBlind || visited.Contains(neighbourBlind))
                        break;

                    // The blind neighbour is projected onto the straight segment running from the
                    // moved dot to the dot just past the neighbour.
                    int farIndex = neighbourIndex + step;
                    if (farIndex < 0 || farIndex >= line.dots.Count)
                        break;

                    ChamberProperties farDot = line.dots[farIndex];
                    if (farDot == null) break;

                    Vector3 movedLogical = GetLogicalPosition(movedDot, line);
                    Vector3 farLogical = GetLogicalPosition(farDot, line);
                    Vector3 hostLogical = GetLogicalPosition(neighbourBlind, line);

                    // The segment is flattened to the XY plane. Segments shorter than 0.0001 stop
                    // this direction, which avoids dividing by a near-zero length.
                    Vector3 segment = farLogical - movedLogical;
                    segment.z = 0f;
                    float length = segment.magnitude;
                    if (length <= 0.0001f) break;

                    Vector3 dir = segment / length;
                    // Projection parameter along the segment, clamped to 0..1. Moved (0,0), far
                    // (10,0) and host (3,4) give length 10, dir (1,0), a dot product of 3 and t =
                    // 0.3.
                    float currentT = Vector3.Dot(hostLogical - movedLogical, dir) / length;
                    currentT = Mathf.Clamp01(currentT);

                    float desiredT = currentT;
                    // The minimum gap as a fraction of the segment: `minSpacing` 5 on length 10
                    // gives 0.5.
                    float tooCloseT = minSpacing / length;

                    // Each other blind dot on the line whose t lies within `tooCloseT` pushes
                    // `desiredT` one gap toward the far end when `currentT` < 0.5, or toward the
                    // moved dot otherwise, clamped to 0..1. With `currentT` 0.3, `tooCloseT` 0.2
                    // and another dot at 0.4, the gap of 0.1 moves `desiredT` to 0.5. This is one
                    // pass in list order, so dots checked earlier are not checked again.
                    for (int i = 0; i < line.dots.Count; i++)
                    {
                        ChamberProperties other = line.dots[i];
                        if (other == null || other == neighbourBlind || !other.ChamberBlind) continue;

                        Vector3 otherLogical = GetLogicalPosition(other, line);
                        float otherT = Vector3.Dot(otherLogical - movedLogical, dir) / length;

                        if (Mathf.Abs(desiredT - otherT) >= tooCloseT) continue;

                        desiredT += currentT < 0.5f ? tooCloseT : -tooCloseT;
                        desiredT = Mathf.Clamp01(desiredT);
                    }

                    // The host is always rewritten, even when `desiredT` is unchanged, so its
                    // stored lane data is refreshed.
                    Vector3 newLogical = movedLogical + dir * (desiredT * length);
                    newLogical.z = 0f;

                    ApplyBlindPosition(neighbourBlind, line, newLogical);

                    // The neighbour gets a rebuild request without visuals, then recursion
                    // continues from it so blind points beyond it on its own lines are spaced too.
                    ChamberLineCoordinator neighbourCoordinator = neighbourBlind.GetComponent<ChamberLineCoordinator>();
                    if (neighbourCoordinator != null)
                    {
                        neighbourCoordinator.NotifyPositionChanged(refreshVisuals: false);
                    }

                    AdjustNeighbourBlindPointsInternal(neighbourBlind, visited, minSpacing);
                    neighbourIndex += step;
                }
            }
        }
    }

    /// <summary>
    /// On a multi-lane host, a negative lane becomes the middle lane `lineCount / 2` (3 lanes give
    /// lane 1, 4 give lane 2), and any other lane is clamped into range. Lane, host code and
    /// logical position are stored, and the transform goes to that lane's world position. On a
    /// single-lane host the lane data is cleared and the logical position is used directly.
    /// </summary>
    private void ApplyBlindPosition(ChamberProperties blind, lineController hostLine, Vector3 newLogicalPosition)
    {
        if (hostLine.lineCount > 1)
        {
            int safeLineCount = Mathf.Max(1, hostLine.lineCount);
            int lane = blind.blindTargetLane;
            if (lane < 0)
            {
                lane = Mathf.Clamp(safeLineCount / 2, 0, safeLineCount - 1);
            }
            else
            {
                lane = Mathf.Clamp(lane, 0, safeLineCount - 1);
            }

            blind.blindTargetLane = lane;
            blind.blindTargetCoreLineCode = hostLine.code;
            blind.blindLogicalPosition = newLogicalPosition;

            Vector3 workingPosition = hostLine.GetParallelLaneWorldPosition(newLogicalPosition, lane);
            workingPosition.z = 0f;
            blind.transform.position = workingPosition;
        }
        else
        {
            blind.blindTargetLane = -1;
            blind.blindTargetCoreLineCode = string.Empty;
            blind.blindLogicalPosition = Vector3.zero;
            blind.transform.position = newLogicalPosition;
        }

        // Zeroing world z does not zero local z under a parent with a z offset, so local z is
        // flattened as well.
        Vector3 localPosition = blind.transform.localPosition;
        localPosition.z = 0f;
        blind.transform.localPosition = localPosition;
    }

    /// <summary>
    /// For a laned blind dot tied to this multi-lane host, this returns its stored logical position
    /// rather than its lane-offset transform, so projections use the same space
    /// `ApplyBlindPosition` writes into. Otherwise it uses the `node` transform when present, else
    /// the dot's own transform, with z dropped.
    /// </summary>
    private Vector3 GetLogicalPosition(ChamberProperties dot, lineController hostLine)
    {
        if (dot == null)
        {
            return Vector3.zero;
        }

        if (hostLine != null && hostLine.lineCount > 1 && dot.ChamberBlind && dot.blindTargetLane >= 0)
        {
            bool belongsToHost = dot.line == hostLine ||
                                 dot.blindTargetCoreLineCode == hostLine.code ||
                                 (dot.LineControllers != null && dot.LineControllers.Contains(hostLine));
            if (belongsToHost)
            {
                Vector3 logical = dot.blindLogicalPosition;
                logical.z = 0f;
                return logical;
            }
        }

        Vector3 position = dot.node != null ? dot.node.transform.position : dot.transform.position;
        position.z = 0f;
        return position;
    }

    /// <summary>
    /// Succeeds only for a non-blind, non-combine chamber that sits at an endpoint of exactly two
    /// distinct non-blind lines sharing one parent. A = [p,q,C] and B = [C,r,s] become A =
    /// [p,q,r,s]; A = [C,q,p] and B = [s,r,C] give the same result, because each side is read in
    /// the needed direction.
    /// </summary>
    public bool TryDeletePassThroughNodeByMergingLines()
    {
        if (chamber == null || chamber.ChamberBlind || chamber.isCombineNode || chamber.LineControllers == null)
        {
            return false;
        }

        List<lineController> candidates = chamber.LineControllers
            .Where(l => l != null && !l.blindline && l.dots != null && l.dots.Contains(chamber))
            .Distinct()
            .ToList();

        if (candidates.Count != 2)
        {
            return false;
        }

        lineController lineA = candidates[0];
        lineController lineB = candidates[1];

        if (lineA.transform.parent != lineB.transform.parent)
        {
            return false;
        }

        int indexA = lineA.dots.IndexOf(chamber);
        int indexB = lineB.dots.IndexOf(chamber);

        if (!IsEndpoint(lineA, indexA) || !IsEndpoint(lineB, indexB))
        {
            return false;
        }

        List<ChamberProperties> mergedDots = new List<ChamberProperties>();
        AddSideEndingAtDeletedNode(mergedDots, lineA, indexA);
        AddSideStartingAfterDeletedNode(mergedDots, lineB, indexB);

        // Aborts before any list is modified, so a failed merge leaves both lines untouched.
        if (mergedDots.Count < 2 || mergedDots.Any(d => d == null))
        {
            return false;
        }

        Transform oldParent = lineB.transform.parent;

        // Line A is detached from all of its old dots, the deleted chamber included. Only B's dots
        // lose B as their primary line, because A stays in use.
        for (int i = 0; i < lineA.dots.Count; i++)
        {
            ChamberProperties dot = lineA.dots[i];
            if (dot != null)
            {
                dot.LineControllers.Remove(lineA);
            }
        }

        for (int i = 0; i < lineB.dots.Count; i++)
        {
            ChamberProperties dot = lineB.dots[i];
            if (dot == null) continue;

            dot.LineControllers.Remove(lineB);
            if (dot.line == lineB)
            {
                dot.line = null;
            }
        }

        // Line A is reused as the merged line. Its dots get A back in their lists, and
        // `SetPrimaryLine` re-evaluates each one's primary line.
        lineA.dots = mergedDots;

        for (int i = 0; i < mergedDots.Count; i++)
        {
            ChamberProperties dot = mergedDots[i];
            if (!dot.LineControllers.Contains(lineA))
            {
                dot.LineControllers.Add(lineA);
            }

            dot.SetPrimaryLine();
        }

        lineA.RebuildGeometryNow(rebuildPoints: true, refreshNewLine: true);

        // The removed chamber keeps no line links.
        chamber.LineControllers.Clear();
        chamber.line = null;

        // `Destroy` only takes effect at the end of the frame, so B is unparented first; otherwise
        // the child count check below would still find it.
        lineB.transform.SetParent(null, false);
        Destroy(lineB.gameObject);

        // `GetComponentsInChildren` also checks the parent itself, so the container is destroyed
        // only when neither it nor any child holds a line.
        if (oldParent != null && oldParent.GetComponentsInChildren<lineController>().Length == 0)
        {
            Destroy(oldParent.gameObject);
        }

        return true;
    }

    /// <summary>
    /// Does nothing when the dot is not on the line. After removal, the dot's primary line is
    /// recomputed from the lines it still has.
    /// </summary>
    public void UnassignDot(lineController line, ChamberProperties dot)
    {
        if (line == null || dot == null || !line.dots.Contains(dot))
            return;

        line.RemoveDot(dot);
        dot.SetPrimaryLine();
    }

    /// <summary>
    /// An index of -1 (dot not found) is neither 0 nor the last index, so it fails.
    /// </summary>
    private bool IsEndpoint(lineController line, int index)
    {
        return line != null &&
               line.dots != null &&
               line.dots.Count > 0 &&
               (index == 0 || index == line.dots.Count - 1);
    }

    /// <summary>
    /// Adds the dots before the deleted node so that the last dot added sits next to it, reversing
    /// the line when the node is at index 0.
    /// </summary>
    private void AddSideEndingAtDeletedNode(List<ChamberProperties> result, lineController line, int deletedIndex)
    {
        if (deletedIndex == 0)
        {
            for (int i = line.dots.Count - 1; i >= 1; i--)
                AddIfValid(result, line.dots[i]);
            return;
        }

        for (int i = 0; i < deletedIndex; i++)
            AddIfValid(result, line.dots[i]);
    }

    /// <summary>
    /// Adds dots moving outward from the deleted node, reversing the line when the node is its last
    /// dot.
    /// </summary>
    private void AddSideStartingAfterDeletedNode(List<ChamberProperties> result, lineController line, int deletedIndex)
    {
        if (deletedIndex == 0)
        {
            for (int i = 1; i < line.dots.Count; i++)
                AddIfValid(result, line.dots[i]);
            return;
        }

        for (int i = deletedIndex - 1; i >= 0; i--)
            AddIfValid(result, line.dots[i]);
    }

    /// <summary>
    /// Nulls and repeats are skipped, so a dot on both lines keeps only its first position in the
    /// merged order.
    /// </summary>
    private void AddIfValid(List<ChamberProperties> result, ChamberProperties dot)
    {
        if (dot != null && !result.Contains(dot))
            result.Add(dot);
    }
}
