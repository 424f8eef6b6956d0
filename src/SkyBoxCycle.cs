/*
 * Drives a skybox material from twelve preloaded six-sided texture sets, one for each two in-game
 * hours. Awake loads the sets, and each frame UpdateSkyBox maps the current hour to a set index.
 * Only when that index changes does it write that set's textures, and the next set's textures into
 * the matching "2" slots, wrapping to the first set after the last.
 */
using UnityEngine;
using System.Collections.Generic;
using DrateLix.Time;

public class SkyBoxCycle : MonoBehaviour
{
    [SerializeField] private Material m_skyboxMaterial;
    /// <summary>
    /// Starts at -1, which no hour maps to, so the first UpdateSkyBox always writes textures.
    /// </summary>
    private int m_currentSkyboxIndex;
    private List<Dictionary<string, Texture>> m_skyboxTextures;

    private void LoadSkyboxTextures()
    {
        var skyboxTexturesLabel = "skybox";
        var loadedTextures = new string[] { "pan_outback", "pan_outdown", "pan_outfront", "pan_outleft", "pan_outright", "pan_outup" };
        // Position i here names the material slot that receives the file at position i of
        // loadedTextures.
        var materialTextureNames = new string[] { "_BackTex", "_DownTex", "_FrontTex", "_RightTex", "_LeftTex", "_UpTex" };
        m_skyboxTextures = new List<Dictionary<string, Texture>>();

        // Folders are numbered 0, 2, ..., 22, giving twelve sets; set k is loaded from folder
        // skybox{2k}.
        for(var fileNumber = 0; fileNumber < 24; fileNumber += 2)
        {
            var folderPath = Global.SkyBoxTexturesPath + skyboxTexturesLabel + fileNumber.ToString() + "/";
            var textures = new Dictionary<string, Texture>();
            for (int i = 0; i < loadedTextures.Length; i++)
            {
                var texture = ResourceLoader.Load<Texture>(folderPath + loadedTextures[i]);

                // Missing textures are skipped, so a set can hold fewer than six entries, and its
                // absent slots keep whatever texture they had before.
                if (texture != null)
                {
                    textures[materialTextureNames[i]] = texture;
                }
            }
            m_skyboxTextures.Add(textures);
        }
    }

    private void Awake()
    {
        LoadSkyboxTextures();
        m_currentSkyboxIndex = -1;
    }

    private void Start()
    {
        UpdateSkyBox();
    }

    private void Update()
    {
        UpdateSkyBox();
    }

    private void UpdateSkyBox()
    {
        var now = TimeManager.Now;
        // For example, hour 13 gives index 6, the set from folder skybox12, and hours 22 and 23
        // give index 11.
        var skyboxIndexForCurrentTime = Mathf.FloorToInt(now.Hour / 2f);

        if (m_currentSkyboxIndex != skyboxIndexForCurrentTime)
        {
            var currentSkyboxTextures = m_skyboxTextures[skyboxIndexForCurrentTime];
            var nextSkyboxIndexForCurrentTime = skyboxIndexForCurrentTime + 1;
            Dictionary<string, Texture> nextSkyboxTextures = null;
            // After the last set (index 11), the next set wraps to index 0.
            if (nextSkyboxIndexForCurrentTime >= m_skyboxTextures.Count)
            {
                nextSkyboxIndexForCurrentTime = 0;
            }

            nextSkyboxTextures = m_skyboxTextures[nextSkyboxIndexForCurrentTime];

            foreach (var textureName in currentSkyboxTextures)
            {
                m_skyboxMaterial.SetTexture(textureName.Key, textureName.Value);
                // The "2" slots take the following period's textures. A key missing from the next
                // slot falls back to this slot's texture.
                Texture nextTexture;
                m_skyboxMaterial.SetTexture(textureName.Key + "2", nextSkyboxTextures.TryGetValue(textureName.Key, out nextTexture) ? nextTexture : textureName.Value);
            }
            m_currentSkyboxIndex = skyboxIndexForCurrentTime;
        }
    }
}
