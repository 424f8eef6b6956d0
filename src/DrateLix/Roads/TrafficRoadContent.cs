/*
 * Defines a road asset type that adds an expense category and a path-node mask to line content. It
 * also defines a provider asset that searches all of its road contents for a material by name.
 * Both can be created from the asset menu under the road builder entries.
 */
using DrateLix.Builders;
using UnityEngine;
using DrateLix;
using UnityEngine.UIElements;
using Pathfinding;

namespace DrateLix.Roads
{
    [CreateAssetMenu(fileName = "New Traffic Road", menuName = "DrateLix/Road builder/Traffic Road")]
    public class TrafficRoadContent : LineObjectContent
    {
        public FinanceManager.ExpenceCategory expenceCategory;
        public PathNode.Mask allowedObjectsToMoveHere;
    }
}
    
namespace DrateLix.Roads
{
    [CreateAssetMenu(fileName = "Road Content Provider", menuName = "DrateLix/Road builder/Road Content Provider")]
    public class TrafficRoadContentProvider : LineContentProvider<TrafficRoadContent>
    {
        /// <summary>
        /// Walks the contents in list order, and the layers within each content in order. For each
        /// layer it checks the layer's shared material, then the cursor content's material, then
        /// each sub-line material, and returns the first one whose name matches exactly. It returns
        /// null when nothing matches, including when the list is empty.
        /// </summary>
        public Material FindMaterialWithName(string materialName)
        {
            foreach (TrafficRoadContent roadContent in m_lineObjectContents)
            {
                foreach (var layerContent in roadContent.layers)
                {
                    if (layerContent.sharedMaterial != null && layerContent.sharedMaterial.name == materialName)
                    {
                        return layerContent.sharedMaterial;
                    }

                    // The chained null checks let a layer without a cursor or cursor content fall
                    // through to the sub-line search.
                    if (layerContent.cursor != null && layerContent.cursor.cursorContent != null &&
                        layerContent.cursor.cursorContent.sharedMaterial != null &&
                        layerContent.cursor.cursorContent.sharedMaterial.name == materialName)
                    {
                        return layerContent.cursor.cursorContent.sharedMaterial;
                    }

                    foreach (var lineContent in layerContent.subLineIntersection.lines)
                    {
                        if (lineContent.sharedMaterial != null && lineContent.sharedMaterial.name == materialName)
                        {
                            return lineContent.sharedMaterial;
                        }
                    }
                }
            }

            return null;
        }
    }
}
