/*
 * An asset type holding a Shape2D, creatable from the asset menu.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Shape Object 2D")]
public class ShapeObject2D : ShapeSOT<Shape2D>
{
}
