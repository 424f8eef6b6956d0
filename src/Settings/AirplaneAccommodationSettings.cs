/*
 * Fills an accommodation's name and its list of supported airplane types from a parsed JSON
 * dictionary. Type strings that match no AirplaneSettings.AirplaneType member are logged as errors
 * and skipped, so the list holds only parsed values.
 */
using System.Collections.Generic;

namespace Settings
{
	public class AirplaneAccommodationSettings : ISettings
	{
		public string name;
        public List<AirplaneSettings.AirplaneType> supportedTypes { get; private set; }

		#region ISettings Implementation

		public string keyName => "Name";

		public void LoadFromJson( Dictionary<string, object> dict )
		{
			name = dict[ "Name" ] as string;
			// Both keys are read with the dictionary indexer, so each must be present or a
			// KeyNotFoundException is thrown.
			List<object> types = dict[ "SupportedTypes" ] as List<object>;
            supportedTypes = new List<AirplaneSettings.AirplaneType>();
            for ( int i = 0; i < types.Count; i++ )
			{
				var typeStr = types[i] as string;
				if ( System.Enum.TryParse( typeStr, out AirplaneSettings.AirplaneType type ) )
				{
                    supportedTypes.Add( type );
				}
				else
				{
					UnityEngine.Debug.LogError( $"Can not parse the type: {typeStr}" );
				}
			}
		}

		public Dictionary<string, object> SaveToJson()
		{
			return null;
		}

		#endregion ISettings Implementation
	}
}
