/*
 * Turns a corridor of portals into a short path using the funnel (string-pulling) method. The
 * first portal's left point is the start, and each later portal narrows a wedge from the current
 * apex, bounded by a left point and a right point. When a new portal point would cross the
 * opposite side, that side's point becomes a corner of the path and the scan restarts from the
 * portal after the one that gave it. FunnelAgorithm returns plain points.
 * FunnelAgorithmProgressive runs the same scan with a tolerance and either tags each corner Left
 * or Right, or returns 3D NodeInfo at height y with corners pushed out by a radius.
 */
using Geometry;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding 
{
    public class FunnelAgorithm
    {
        /// <summary>
        /// Returns twice the signed area of triangle a, b, c, used here as a side test. Example: a
        /// (0,0), b (1,0), c (0,1) gives 0*0 - 1*1 = -1, while c (0,-1) gives +1, so the sign tells
        /// which side of ray a→b the point c lies on and zero means collinear.
        /// </summary>
        private static float triarea2(Vector2 a, Vector2 b, Vector2 c) {
            float ax = b.x - a.x;
            float ay = b.y - a.y;
            float bx = c.x - a.x;
            float by = c.y - a.y;
            return bx * ay - ax * by;
        }

        /// <summary>
        /// Returns the Euclidean distance between a and b with the square root taken, so the
        /// threshold in vequal is compared against a distance.
        /// </summary>
        private static float vdistsqr(Vector2 a, Vector2 b) {
            Vector2 v = new Vector2(b.x - a.x, b.y - a.y);
            return Mathf.Sqrt(v.x * v.x + v.y * v.y);
        }

        /// <summary>
        /// Treats two points as the same when they lie within about 1e-6 of each other; used to
        /// detect a funnel that has collapsed onto its apex.
        /// </summary>
        private static bool vequal(Vector2 a, Vector2 b) {
            return vdistsqr(a, b) < 1.0000001e-06f;
        }

        /// <summary>
        /// Expects at least one portal: portals[0] is read without a check, so an empty list throws
        /// ArgumentOutOfRangeException. The scan state is the apex plus the current left and right
        /// bounds.
        /// </summary>
        public static List<Vector2> GetPath(List<Portal> portals) {
            var points = new List<Vector2>();

            Vector2 portalApex, portalLeft, portalRight;
            // These record which portal set each bound, so that a new corner can restart the scan
            // from that portal.
            int leftIndex = 0, rightIndex = 0;

            //Init scan state
            portalApex = portalLeft = portals[0].left;
            portalRight = portals[0].right;
            points.Add(portalApex);

            // i is rewound inside the loop whenever a corner is added, so a portal can be visited
            // more than once.
            for (int i = 1; i < portals.Count; ++i) {
                Vector2 left = portals[i].left;
                Vector2 right = portals[i].right;

                // Update right vertex.
                if (triarea2(portalApex, portalRight, right) <= 0.0) {
                    // The outer test (triarea2 <= 0 against the right edge) means the new right
                    // point does not widen the funnel. It tightens the funnel when the funnel has
                    // no width yet or when it stays on the positive side of the left edge;
                    // otherwise it has crossed the left edge and the left point becomes a corner.
                    if (vequal(portalApex, portalRight) || triarea2(portalApex, portalLeft, right) > 0.0) {
                        // Tighten the funnel.
                        portalRight = right;
                        rightIndex = i;
                    } else {
                        //Right over left, insert left to path and restart scan from portal left point.
                        points.Add(portalLeft);
                        // Make current left the new apex.
                        portalApex = portalLeft;
                        // tmp takes leftIndex so both bounds and the loop counter restart at the
                        // portal that supplied the new apex; after continue, ++i moves on to the
                        // next portal.
                        int tmp = leftIndex;
                        // Reset portal
                        portalLeft = portalApex;
                        // Collapsing both bounds onto the apex makes the funnel zero-width, so the
                        // vequal checks let the next portal set both sides.
                        portalRight = portalApex;
                        leftIndex = tmp;
                        rightIndex = tmp;
                        // Restart scan
                        i = tmp;
                        continue;
                    }
                }

                // Update left vertex.
                if (triarea2(portalApex, portalLeft, left) >= 0.0) {
                    // Mirror of the right-side test: the left point tightens the funnel unless it
                    // passes the right edge, in which case the right point becomes a corner.
                    if (vequal(portalApex, portalLeft) || triarea2(portalApex, portalRight, left) < 0.0) {
                        // Tighten the funnel.
                        portalLeft = left;
                        leftIndex = i;
                    } else {
                        // Left over right, insert right to path and restart scan from portal right point.
                        points.Add(portalRight);
                        // Make current right the new apex.
                        portalApex = portalRight;
                        // tmp takes rightIndex. There is no continue here, but the loop's ++i
                        // still resumes at the portal after that index.
                        int tmp = rightIndex;
                        // Reset portal
                        portalLeft = portalApex;
                        portalRight = portalApex;
                        leftIndex = tmp;
                        rightIndex = tmp;
                        // Restart scan
                        i = tmp;
                    }
                }
            }

            // Adds the last portal's left point as the goal unless the final corner already
            // matches it within vequal's tolerance, so the goal is not added twice.
            if (points.Count == 0 || !vequal(points[points.Count - 1], portals[portals.Count - 1].left)) {
                points.Add(portals[portals.Count - 1].left);
            }

            return points;
        }
    }

    /// <summary>
    /// Runs the same scan as FunnelAgorithm, but measures the edges as direction vectors from the
    /// apex and compares them with a cross product and a tolerance.
    /// </summary>
    public static class FunnelAgorithmProgressive
    {
        /// <summary>
        /// Slack in cross-product units: a right test passes above -0.001 and a left test passes
        /// below 0.001, so points this close to an edge are accepted rather than starting a new
        /// corner.
        /// </summary>
        static readonly float m_tolerance = 0.001f;

        /// <summary>
        /// Z component of the 3D cross product of a and b. It is positive when b turns
        /// counterclockwise from a; for example (1,0) × (0,1) = 1*1 - 0*0 = 1.
        /// </summary>
        static float CrossProduct2D(Vector2 a, Vector2 b) {
            return (a.x * b.y) - (b.x * a.y);
        }

        /// <summary>
        /// Returns corners tagged with the side they came from. The start is tagged Point, and so
        /// is the end, which is the last portal's right point. As with GetPath, an empty list
        /// throws on portals[0].
        /// </summary>
        public static List<Apex> GetPath(List<Portal> portals) {
            var apexList = new List<Apex>();

            Vector2 apex, left, right;
            int leftIndex = 0, rightIndex = 0;

            apex = portals[0].left;
            left = portals[0].left;
            right = portals[0].right;

            Apex p;

            p.vertex = apex;
            p.type = ApexTypes.Point;

            apexList.Clear();
            apexList.Add(p);

            // These are the funnel edges as offsets from the apex. Both start at zero, which makes
            // every cross product zero, so the first portal after a new apex is accepted on both
            // sides.
            Vector2 leftV = Vector2.zero;
            Vector2 rightV = Vector2.zero;

            for (int i = 1; i < portals.Count; i++) {
                Vector2 l = portals[i].left;
                Vector2 r = portals[i].right;

                Vector2 dl = l - apex;
                Vector2 dr = r - apex;

                // Update right vertex.
                if (CrossProduct2D(rightV, dr) > -m_tolerance) {
                    // apex == right uses Vector2's == operator. The point is accepted when the
                    // funnel has no right edge yet, or when dr does not pass the left edge by more
                    // than the tolerance.
                    if (apex == right ||
                        CrossProduct2D(leftV, dr) < m_tolerance) {
                        right = r;
                        rightV = dr;
                        rightIndex = i;
                    } else {

                        // The left bound becomes the new corner. right collapses onto it and the
                        // edge vectors are cleared below, so the next portal reopens the funnel
                        // from this apex.
                        apex = left;
                        right = apex;

                        Apex ap;
                        ap.vertex = apex;
                        ap.type = ApexTypes.Left;

                        apexList.Add(ap);


                        // Both indices and i rewind to leftIndex; after continue, i++ resumes at
                        // the portal after the one that supplied this corner.
                        rightIndex = leftIndex;
                        i = leftIndex;


                        leftV = Vector2.zero;
                        rightV = Vector2.zero;

                        continue;
                    }
                }

                // Mirror of the right-side test, using dl against leftV and rightV.
                if (CrossProduct2D(leftV, dl) < m_tolerance) {
                    if (apex == left ||
                        CrossProduct2D(rightV, dl) > -m_tolerance) {
                        left = l;
                        leftV = dl;
                        leftIndex = i;
                    } else {
                        // The right bound becomes the new corner and is tagged Right; left
                        // collapses onto it.
                        apex = right;
                        left = apex;
                        Apex ap;
                        ap.vertex = apex;
                        ap.type = ApexTypes.Right;

                        apexList.Add(ap);
                        // No continue follows, but the loop's i++ still resumes after rightIndex.
                        leftIndex = rightIndex;
                        i = rightIndex;

                        leftV = Vector2.zero;
                        rightV = Vector2.zero;
                    }
                }
            }

            Apex ap1;
            // Ends at the last portal's right point, whereas FunnelAgorithm.GetPath ends at its
            // left point.
            ap1.vertex = portals[portals.Count - 1].right;
            ap1.type = ApexTypes.Point;

            apexList.Add(ap1);
            return apexList;
        }

        /// <summary>
        /// Runs the same scan as GetPath but returns NodeInfo positions lifted to height y. Each
        /// corner is displaced by radius before it becomes the apex, so later edge vectors are
        /// measured from the displaced point.
        /// </summary>
        public static List<NodeInfo> GetPathAdopted(List<Portal> portals, float radius, float y) {
            var pathNodeList = new List<NodeInfo>();

            Vector2 apex, left, right;
            int leftIndex = 0, rightIndex = 0;

            //Fist portal is start point, everything else is portals
            apex = portals[0].left;
            left = portals[0].left;
            right = portals[0].right;

            var initPoint = NodeInfo.Create(Utils.v3Fromv2(apex, y));

            pathNodeList.Add(initPoint);

            Vector2 leftV = Vector2.zero;
            Vector2 rightV = Vector2.zero;

            for (int i = 1; i < portals.Count; i++) {
                Vector2 l = portals[i].left;
                Vector2 r = portals[i].right;

                Vector2 dl = l - apex;
                Vector2 dr = r - apex;

                if (CrossProduct2D(rightV, dr) > -m_tolerance) {
                    if (apex == right ||
                        CrossProduct2D(leftV, dr) < m_tolerance) {
                        right = r;
                        rightV = dr;
                        rightIndex = i;
                    } else {

                        // The shifted point replaces left before apex takes it, so the bounds and
                        // every later dl and dr use the displaced position.
                        left = CorrectPosition(apex, left, ApexTypes.Left, radius);
                        apex = left;
                        right = apex;
                        var closestLeft = NodeInfo.Create(Utils.v3Fromv2(apex, y));

                        pathNodeList.Add(closestLeft);

                        rightIndex = leftIndex;
                        i = leftIndex;


                        leftV = Vector2.zero;
                        rightV = Vector2.zero;

                        continue;
                    }
                }

                if (CrossProduct2D(leftV, dl) < m_tolerance) {
                    //corner
                    if (apex == left ||
                        CrossProduct2D(rightV, dl) > -m_tolerance) {
                        left = l;
                        leftV = dl;
                        leftIndex = i;
                    } else {
                        // The right corner is shifted by radius before it becomes the apex.
                        right = CorrectPosition(apex, right, ApexTypes.Right, radius);
                        apex = right;
                        left = apex;
                        var closestRight = NodeInfo.Create(Utils.v3Fromv2(apex, y));

                        pathNodeList.Add(closestRight);
                        leftIndex = rightIndex;
                        i = rightIndex;

                        leftV = Vector2.zero;
                        rightV = Vector2.zero;
                    }
                }
            }
            
            // The goal is the last portal's right point and is not shifted by radius.
            var last = portals[portals.Count - 1].right;
            var finalLastPointPos = Utils.v3Fromv2(last, y);

            var lastPoint = NodeInfo.Create(
                position:finalLastPointPos);

            pathNodeList.Add(lastPoint);

            return pathNodeList;
        }

        /// <summary>
        /// Offsets to by radius in a direction 45 degrees off the angle that MathHelper.GetAngle
        /// returns for from and to: minus 45 for Left, plus 45 otherwise, with the angle treated as
        /// degrees. Example: angle 0, Left, radius 1 gives -45°, so the result is to + (0.707,
        /// -0.707).
        /// </summary>
        static Vector2 CorrectPosition(Vector2 from, Vector2 to, ApexTypes type, float radius) {
            float a = MathHelper.GetAngle(Utils.v3Fromv2(from, 0), Utils.v3Fromv2(to, 0));
            a += type == ApexTypes.Left ? -45 : 45;
            float x = radius * Mathf.Cos(a * Mathf.PI / 180) + to.x;
            float y = radius * Mathf.Sin(a * Mathf.PI / 180) + to.y;
            return new Vector2(x, y);
        }
    }
}
