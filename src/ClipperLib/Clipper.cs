using System.Collections.Generic;
using System.IO;

namespace ClipperLib
{
    using Path = List<IntPoint>;
    using Paths = List<List<IntPoint>>;
    using UnityEngine;


    public enum PolyType { ptSubject, ptClip };

    //By far the most widely used winding rules for polygon filling are
    //EvenOdd & NonZero (GDI, GDI+, XLib, OpenGL, Cairo, AGG, Quartz, SVG, Gr32)
    //Positive & Negative are just special cases of NonZero
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };

    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor };

    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound };

    public enum JoinType { jtSquare, jtRound, jtMiter };

    /// <summary>
    /// Declared without a modifier, so internal: these are visible only inside this assembly,
    /// unlike the public enums above.
    /// </summary>
    enum EdgeSide { esLeft = 0, esRight = 1};

    enum Direction { dRightToLeft = 0, dLeftToRight = 1 };

}
