// Stands in for the Unify wiki's HUDFPS frame counter: a component the UI shows and hides;
// nothing is drawn, so it counts nothing.
using UnityEngine;

public class HUDFPS : MonoBehaviour
{
}
