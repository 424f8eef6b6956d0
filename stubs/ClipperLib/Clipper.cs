// Stands in for Clipper 6 (ClipperLib): the types and members the game calls, with the Clipper 6
// semantics it relies on (IntPoint truncating doubles, Orientation = area >= 0, Execute returning
// bool, open paths as IsOpen children of a PolyTree). The clipping and offsetting are handed to
// the Clipper2 package (Clipper2Lib), converting the paths both ways, so the results are real.
// The enums and ClipperException stay in src/ClipperLib.
using System;
using System.Collections.Generic;
using C2 = Clipper2Lib;

namespace ClipperLib
{
    using Path = List<IntPoint>;
    using Paths = List<List<IntPoint>>;

    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y) { X = x; Y = y; }
        public IntPoint(double x, double y) { X = (long)x; Y = (long)y; }

        public static bool operator ==(IntPoint a, IntPoint b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(IntPoint a, IntPoint b) => !(a == b);
        public override bool Equals(object obj) => obj is IntPoint p && p == this;
        public override int GetHashCode() => (X * 397 ^ Y).GetHashCode();
    }

    public struct DoublePoint
    {
        public double X;
        public double Y;

        public DoublePoint(double x = 0, double y = 0) { X = x; Y = y; }
        public DoublePoint(DoublePoint dp) { X = dp.X; Y = dp.Y; }
    }

    public struct IntRect
    {
        public long left, top, right, bottom;
    }

    public class PolyNode
    {
        internal Path m_polygon = new Path();
        internal List<PolyNode> m_Childs = new List<PolyNode>();
        internal PolyNode m_Parent;

        public int ChildCount => m_Childs.Count;
        public Path Contour => m_polygon;
        public List<PolyNode> Childs => m_Childs;
        public bool IsOpen { get; set; }

        public bool IsHole
        {
            get
            {
                bool result = true;
                for (PolyNode node = m_Parent; node != null; node = node.m_Parent)
                {
                    result = !result;
                }
                return result;
            }
        }
    }

    public class PolyTree : PolyNode
    {
        internal List<PolyNode> m_AllPolys = new List<PolyNode>();

        public int Total => m_AllPolys.Count;

        internal void Fill(C2.PolyPathBase from, PolyNode to)
        {
            foreach (C2.PolyPath64 child in from)
            {
                var node = new PolyNode { m_polygon = ClipperConvert.ToPath(child.Polygon), m_Parent = to };
                to.m_Childs.Add(node);
                m_AllPolys.Add(node);
                Fill(child, node);
            }
        }
    }

    internal static class ClipperConvert
    {
        internal static C2.Path64 ToPath64(IList<IntPoint> path)
        {
            var result = new C2.Path64(path.Count);
            foreach (var p in path)
            {
                result.Add(new C2.Point64(p.X, p.Y));
            }
            return result;
        }

        internal static C2.Paths64 ToPaths64(IEnumerable<IList<IntPoint>> paths)
        {
            var result = new C2.Paths64();
            foreach (var path in paths)
            {
                result.Add(ToPath64(path));
            }
            return result;
        }

        internal static Path ToPath(C2.Path64 path) => path.ConvertAll(p => new IntPoint(p.X, p.Y));

        internal static void ToPaths(C2.Paths64 from, Paths to)
        {
            to.Clear();
            foreach (var path in from)
            {
                to.Add(ToPath(path));
            }
        }
    }

    public class ClipperBase
    {
        internal static bool near_zero(double val) => val > -1.0E-20 && val < 1.0E-20;

        public static IntRect GetBounds(Paths paths)
        {
            var r = C2.Clipper.GetBounds(ClipperConvert.ToPaths64(paths));
            return r.IsValid() ? new IntRect { left = r.left, top = r.top, right = r.right, bottom = r.bottom } : new IntRect();
        }
    }

    public class Clipper : ClipperBase
    {
        readonly C2.Clipper64 m_clipper = new C2.Clipper64();

        // Clipper 6 init options (ioReverseSolution 1, ioPreserveCollinear 4).
        public Clipper(int initOptions = 0)
        {
            // Clipper 6's ioStrictlySimple option (2) is ignored here and has no effect on the
            // output. Only the reverse (1) and preserve-collinear (4) bits are read.
            ReverseSolution = (initOptions & 1) != 0;
            m_clipper.PreserveCollinear = (initOptions & 4) != 0;
        }

        public bool ReverseSolution
        {
            get => m_clipper.ReverseSolution;
            set => m_clipper.ReverseSolution = value;
        }

        public static bool Orientation(Path poly) => C2.Clipper.Area(ClipperConvert.ToPath64(poly)) >= 0;

        public void Clear() => m_clipper.Clear();

        public void AddPath(Path pg, PolyType polyType, bool closed = true)
        {
            if (!closed && polyType == PolyType.ptClip)
            {
                throw new ClipperException("AddPath: Open paths must be subject.");
            }
            var path = ClipperConvert.ToPath64(pg);
            if (!closed)
            {
                m_clipper.AddOpenSubject(path);
            }
            else if (polyType == PolyType.ptSubject)
            {
                m_clipper.AddSubject(path);
            }
            else
            {
                m_clipper.AddClip(path);
            }
        }

        public void AddPaths(Paths ppg, PolyType polyType, bool closed = true)
        {
            foreach (var pg in ppg)
            {
                AddPath(pg, polyType, closed);
            }
        }

        // Clipper2 takes one fill rule for subject and clip alike: the subject's is used (every
        // caller passes the same for both).
        public bool Execute(ClipType clipType, Paths solution, PolyFillType subjFillType = PolyFillType.pftEvenOdd, PolyFillType clipFillType = PolyFillType.pftEvenOdd)
        {
            // Open subject paths are dropped from the result here. Clipper 6 instead throws a
            // ClipperException when open paths were added and a Paths solution is asked for; it
            // requires the PolyTree overload for open paths.
            var closed = new C2.Paths64();
            bool result = m_clipper.Execute(ToClipType(clipType), (C2.FillRule)subjFillType, closed);
            ClipperConvert.ToPaths(closed, solution);
            return result;
        }

        public bool Execute(ClipType clipType, PolyTree polytree, PolyFillType subjFillType = PolyFillType.pftEvenOdd, PolyFillType clipFillType = PolyFillType.pftEvenOdd)
        {
            var tree = new C2.PolyTree64();
            var open = new C2.Paths64();
            bool result = m_clipper.Execute(ToClipType(clipType), (C2.FillRule)subjFillType, tree, open);
            polytree.m_Childs.Clear();
            polytree.m_AllPolys.Clear();
            polytree.Fill(tree, polytree);
            foreach (var path in open)
            {
                var node = new PolyNode { m_polygon = ClipperConvert.ToPath(path), IsOpen = true, m_Parent = polytree };
                polytree.m_Childs.Add(node);
                polytree.m_AllPolys.Add(node);
            }
            return result;
        }

        static C2.ClipType ToClipType(ClipType clipType) => (C2.ClipType)((int)clipType + 1);
    }

    public class ClipperOffset
    {
        readonly C2.ClipperOffset m_offset;

        public ClipperOffset(double miterLimit = 2.0, double arcTolerance = 0.25)
        {
            m_offset = new C2.ClipperOffset(miterLimit, arcTolerance);
        }

        public double MiterLimit
        {
            get => m_offset.MiterLimit;
            set => m_offset.MiterLimit = value;
        }

        public void Clear() => m_offset.Clear();

        public void AddPath(Path path, JoinType joinType, EndType endType)
        {
            var join = joinType == JoinType.jtSquare ? C2.JoinType.Square : joinType == JoinType.jtRound ? C2.JoinType.Round : C2.JoinType.Miter;
            m_offset.AddPath(ClipperConvert.ToPath64(path), join, (C2.EndType)endType);
        }

        public void Execute(ref Paths solution, double delta)
        {
            var result = new C2.Paths64();
            m_offset.Execute(delta, result);
            ClipperConvert.ToPaths(result, solution);
        }
    }
}
