/*
 * Empty MonoBehaviour; its Start and Update do nothing.
 */
using UnityEngine;

public class CheckinInfoView : MonoBehaviour
{

    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
