/*
 * Tree density choice stored as an int in PlayerPrefs, Medium by default. Set saves it and raises
 * UpdateEvent.
 */
using System;
using UnityEngine;

public class TreesDensitySettings
{
	private static string m_key = "TreesDensity";
	
	public static System.Action<Density> UpdateEvent;
	
	public enum Density
	{
		Low,
		Medium,
		High,
	}

	public static Density density { get { return (Density) PlayerPrefs.GetInt(m_key, (int) Density.Medium); } }

	public static void Set(Density value)
	{
		PlayerPrefs.SetInt(m_key, (int) value);
		PlayerPrefs.Save();
		UpdateEvent?.Invoke(value);
	}

	public static int densityValue
	{
		get
		{
			// The returned number falls as density rises. A stored int outside the enum throws
			// ArgumentOutOfRangeException.
			switch (density)
			{
				case Density.Low : return 1000;
				case Density.Medium : return 500;
				case Density.High : return 250;
				default: throw new ArgumentOutOfRangeException();
			}
		}
	}
}
