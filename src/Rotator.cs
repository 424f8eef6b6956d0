/*
 * Spins the object about its local axes by the given degrees per second, scaled by frame time.
 */
using UnityEngine;

public class Rotator : MonoBehaviour
{
    public float xAngle, yAngle, zAngle;

    void Update()
    {
        transform.Rotate(xAngle * Time.deltaTime, yAngle * Time.deltaTime, zAngle * Time.deltaTime, Space.Self);
    }
}
