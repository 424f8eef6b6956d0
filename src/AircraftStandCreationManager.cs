/*
 * Creation manager for aircraft stands, built on the airfield building flow. Both creation paths
 * call the empty createApron and then defer to the base class. Stencil setup runs the airfield
 * base setup first. It then repeats the arrow, embedded-line and traffic-object steps on its own
 * GameObject.
 */
using Geometry;
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;
using DrateLix.Builders;

public class AircraftStandCreationManager : AirfieldBuildingsCreationManager
{
    /// <summary>
    /// Runs after the base stencil setup, so TryShow and InitStencil are called a second time on
    /// the same arrows and embedded lines.
    /// </summary>
    public override void StencilObjectCreated()
    {
        base.StencilObjectCreated();
        // The one-element array makes the loop visit only this component's own GameObject. The
        // null check skips it when Unity reports it destroyed.
        foreach (var go in new[] { gameObject })
        {
            if (go == null)
                continue;

            var arrows = go.GetComponent<AirfieldBuilding>().GetComponents<AnimatedDirectionArrow>();
            foreach (var a in arrows)
            {
                a.TryShow();
            }

            var embeddedLines = go.GetComponentsInChildren<EmbeddedLine>();
            if (embeddedLines != null)
            {
                for (int i = 0; i < embeddedLines.Length; i++)
                {
                    embeddedLines[i].InitStencil();
                }
            }

            var trafficIndicators = go.transform.Find("TrafficSystemObjects");
            if(trafficIndicators != null)
            {
                trafficIndicators.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Has an empty body, so callers below get exactly the base class result.
    /// </summary>
    private void createApron()
    {
    }

    /// <summary>
    /// Calls createApron, which does nothing, then returns the building editor made by the airfield
    /// base class.
    /// </summary>
    public override ObjectEditor CreateNewObject(Transform stencil)
    {
        createApron();

        return base.CreateNewObject(stencil);       
    }

    public override GameObject CreateNewObjectForEditor(ObjectEditor objectEditor)
    {
        createApron();
       
        return base.CreateNewObjectForEditor(objectEditor);
    }
}
