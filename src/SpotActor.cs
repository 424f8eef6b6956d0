/*
 * Gives a point offset along the transform's local forward axis; for example, an offset of 2
 * returns the position plus twice the rotated forward vector. Gizmos draw a sphere sized by scale
 * x and a forward ray.
 */
using UnityEngine;

public class SpotActor : GameComponent {
	[SerializeField] Color m_sphereColor = Color.black;
	[SerializeField] Color m_rayColor = Color.magenta;
	[SerializeField] float m_rayLenght = 2f;
	public Vector3 GetPositionWithOffset(float offset) {
		var rotatedOffset = transform.rotation*(Vector3.forward*offset);
		var position = transform.position + rotatedOffset;

		return position;
	}

	protected override void OnDrawGizmos() {
		base.OnDrawGizmos();
		Gizmos.color = m_sphereColor;
		Gizmos.DrawSphere(transform.position, transform.localScale.x);

		Gizmos.color = m_rayColor;
		Gizmos.DrawLine(transform.position, transform.position + transform.rotation*Vector3.forward*m_rayLenght);
	}
}
