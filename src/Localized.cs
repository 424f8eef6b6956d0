/*
 * On Awake, fetches the LocalizationManager from the dependency resolver and applies a
 * localization rule to each listed component. The rule is chosen by the component's runtime type.
 * Null entries and components with no matching rule are skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DrateLix.Utilities;

public class Localized : MonoBehaviour
{
	[SerializeField]
    List<MonoBehaviour> m_localizedComponents = new List<MonoBehaviour>();

	void Awake()
	{
		var localizationManager = DependencyResolver.Get<LocalizationManager>();
		Localize(localizationManager);
	}

	public void Localize(LocalizationManager localizationManager)
	{
		// The try wraps the whole loop, so an exception in one component stops the rest from being
		// localized and is only logged.
		try
		{
			foreach (var mono in m_localizedComponents)
			{
				if (mono == null)
				{
					continue;
				}

				var objectRule = localizationManager.GetObjectLocalizationRule(mono.GetType());
				objectRule?.ApplyLocalization(mono, localizationManager);
			}
		}
		catch (Exception e)
		{
			Debug.LogError(string.Format("Localization problem occured. exception {0}", e));
		}
	}
}
