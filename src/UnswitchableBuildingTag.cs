/*
 * On Start, stops the object editor for the entity of the airfield on the same object. Nothing
 * happens when that entity is null or no editor is found.
 */
using DrateLix.Utilities;
using UnityEngine;

public class UnswitchableBuildingTag : MonoBehaviour {

    private void Start() {
        // Have the constructor stop working
        var airfield = GetComponent<AirfieldBuilding>();
        if (airfield.entity != null) {
            var objectManager = DependencyResolver.Get<ConstructionManager>(true);
            var constructionEditor = objectManager.GetObjectEditor(airfield.entity.id);
            constructionEditor?.StopWorking();
        }
    }
}
