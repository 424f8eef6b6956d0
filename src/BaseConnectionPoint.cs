/*
 * Marks a connection point in the scene and exposes its world position. When size is positive, it
 * draws a green wire sphere of diameter size. The generic subclass adds an enum value, and its
 * type property returns combinedWith.
 */
using UnityEngine;
using System;

public class BaseConnectionPoint : GameComponent
{
  public Vector3 position
  {
    get
    {
      return this.transform.position;
    }
  }
  [HideInInspector]
  public float size;

  protected override void OnDrawGizmos()
  {
    base.OnDrawGizmos();
    if (size <= 0)
      return;
    Gizmos.color = Color.green;
    Gizmos.DrawWireSphere(transform.position, size / 2);
  }

  public virtual Type connectionPointType { get { return Type.unknown; } }

  public enum Type
{
    unknown,
    roads,
  };

}
public class BaseConnectionPoint<TEnum> : BaseConnectionPoint
{
  public TEnum type { get { return combinedWith; } }
  [EnumFlag("Combined With")]
  public TEnum combinedWith = default;
}
