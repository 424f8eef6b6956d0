/*
 * A Unity component that only holds a ShapeLayer value for its GameObject.
 */
using DrateLix.Utilities;

namespace Settings
{
	public class OverrideObstacleForLayer : UnityEngine.MonoBehaviour
	{
		public ShapeLayer shapeLayer;
	}
}
