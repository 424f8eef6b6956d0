/*
 * Counts left mouse clicks whose gaps stay within doubleClickTimeWindow seconds. IsDoubleClick is
 * polled and clears the count when it reports true.
 */
using UnityEngine;

public class DoubleClickDetector : MonoBehaviour
{
    public float doubleClickTimeWindow = 0.3f;
    private int numberOfClicks = 0;
    private float timer = 0f;

    public bool IsDoubleClick()
    {
        // A third click inside the window raises the count to 3, so this stays false until a
        // longer gap resets the count.
        bool isDoubleClick = numberOfClicks == 2;
        if (isDoubleClick)
        {
            numberOfClicks = 0;
        }
        return isDoubleClick;
    }

    public void Update()
    {
        timer += Time.deltaTime;
        if (timer > doubleClickTimeWindow)
        {
            numberOfClicks = 0;
        }
        if (Input.GetMouseButtonDown(0))
        {
            numberOfClicks++;
            timer = 0;
        }
    }
}
