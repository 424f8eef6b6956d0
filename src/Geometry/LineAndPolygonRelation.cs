/*
 * Holds a PolygonAndLineRelation and three flags; the constructor sets the relation and makes
 * every flag false.
 */
namespace Geometry
{
    public struct LineAndPolygonRelation
    {
        public PolygonAndLineRelation relation;
        public bool overlaps;
        public bool startOnEdge;
        public bool endOnEdge;

        public LineAndPolygonRelation(PolygonAndLineRelation relation)
        {
            this.relation = relation;
            overlaps = false;
            startOnEdge = false;
            endOnEdge = false;
        }
    }
}
