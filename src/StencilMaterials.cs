/*
 * Lazily creates two shared stencil materials, each with a fixed stencil mask. Clear drops both so
 * they are rebuilt on next use.
 */
using UnityEngine;

public static class StencilMaterials
{
    #region Static fields

    static private Material _stencilMat;
    static private Material _stencilMatNormal;

    #endregion

    public static Material stencilMat
    {
        get
        {
            if (_stencilMat == null)
            {
                _stencilMat = new Material(Shader.Find("Stencils/StencilSetValue"));
                _stencilMat.SetInt("_StencilMask", 188);
            }
            return _stencilMat;
        }
    }

    public static Material GetStencilMatNormal(Material sourceMaterial)
    {
        if (_stencilMatNormal == null)
        {
            _stencilMatNormal = new Material(Shader.Find("Stencils/StencilSetValueNormal"));
            _stencilMatNormal.SetInt("_StencilMask", 188);
        }
        // All callers share this one material, so each call replaces the texture that earlier
        // callers saw.
        _stencilMatNormal.mainTexture = sourceMaterial.mainTexture;
        return _stencilMatNormal;
    }

    /// <summary>
    /// You need to call it on new game
    /// </summary>
    public static void Clear()
    {
        // The next access then creates fresh materials.
        _stencilMatNormal = null;
        _stencilMat = null;
    }
}
