// Stands in for the Unify wiki's SortingLayerExposed: only a marker component here (the game
// asks whether a renderer carries one); it exposes nothing since nothing is drawn.
using UnityEngine;

public class SortingLayerExposed : MonoBehaviour
{
}
