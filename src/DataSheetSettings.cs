/*
 * ScriptableObject asset listing data sheets, each with a config name, spreadsheet key, table
 * name, resource path and flag.
 */
using System;
using UnityEngine;

[CreateAssetMenu( menuName = "Resources/Create Data Sheet Settings")]
public class DataSheetSettings : ScriptableObject {
    [SerializeField]public ConfigSettings[] sheets;

    [Serializable]
    public class ConfigSettings
    {
        public string configName;
        public string spreadSheetKey;
        public string tableName;
        public string resourcePath;
        public bool transponed;
    }
}
