/*
 * Each skin property loads on first read from Skins/Game, Skins/Inspector or Skins/Scene, a path
 * built from the enum name, and caches the result in a static field.
 */
using UnityEngine;

public class Skins
{
	private static GUISkin m_gameSkin;

	public static GUISkin gameSkin
	{
		get
		{
			// Unity's == also treats a destroyed skin as null, so a destroyed or missing skin is
			// loaded again on the next read.
			if (m_gameSkin == null)
			{
				m_gameSkin = GetBuiltinSkin(GlobalSkin.Game);
			}

			return m_gameSkin;
		}
	}

	private static GUISkin m_inspectorSkin;

	public static GUISkin inspectorSkin
	{
		get
		{
			if (m_inspectorSkin == null)
			{
				m_inspectorSkin = GetBuiltinSkin(GlobalSkin.Inspector);
			}

			return m_inspectorSkin;
		}
	}

	private static GUISkin m_sceneSkin;

	public static GUISkin sceneSkin
	{
		get
		{
			if (m_sceneSkin == null)
			{
				m_sceneSkin = GetBuiltinSkin(GlobalSkin.Scene);
			}

			return m_sceneSkin;
		}
	}

	public enum GlobalSkin
	{
		Game,
		Inspector,
		Scene
	}

	public static GUISkin GetBuiltinSkin(GlobalSkin skin)
	{
		return ResourceLoader.Load<GUISkin>("Skins/" + skin);
	}
}
