/*
 * Caches per-livery copies of airliner materials, cloning each distinct material-name and
 * texture-name pair once, assigning it the texture, and returning that clone on later requests.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Classes.Game.Actors.Airliners
{
    public class AirlinerLiveriesCache
    {
        public Dictionary<string, Material> airlinerLiveryMaterials = new Dictionary<string, Material>();

        private List<Material> airlinerUniqMaterials = new List<Material>();

        public Material GetAirlinerLivery(Material airlinerMaterial, Texture liveryTexture)
        {
            if (liveryTexture == null)
            {
                return null;
            }

            // The key is built from names only: material "Body" with texture "Red" gives
            // "Body(Red)", so different objects with the same names share one entry.
            var key = $"{airlinerMaterial.name}({liveryTexture.name})";
            if (airlinerLiveryMaterials.TryGetValue(key, out Material resultMaterial))
            {
                return resultMaterial;
            }

            resultMaterial = Object.Instantiate(airlinerMaterial);
            resultMaterial.name = key;
            resultMaterial.mainTexture = liveryTexture;

            airlinerLiveryMaterials[key] = resultMaterial;
            airlinerUniqMaterials.Add(resultMaterial);

            return resultMaterial;
        }
    }
}
