/*
 * Records per helper name whether that helper was suppressed, using PlayerPrefs keys built as
 * "InfoHelper_" plus the name. Suppress writes 1 and saves, and IsSuppressed treats a missing key
 * as not suppressed. ResetAll deletes the keys for the ten names held in the fields.
 */
using UnityEngine;

public class InfoHelpersSettings
{
    private static string m_key = "InfoHelper";
    private static string m_roadHelperKey = "RoadHelper";
    private static string m_buldingHelperKey = "BuldingHelper";
    private static string m_buldingEditingHelperKey = "BuldingEditingHelper";
    private static string m_nightHelperKey = "NightHelper";
    private static string m_linkingModeHelperKey = "LinkingModeHelper";
    private static string m_controlHelperKey = "ControlHelper";
    private static string m_roadRemovalHelperKey = "RoadRemovalHelper";
    private static string m_terminalConstructionHelperKey = "TerminalConstructionHelper";
    private static string m_researchHelperKey = "ResearchHelper";
    private static string m_contractWindowHelperKey = "ContractWindowHelper";

    /// <summary>
    /// Builds the key; for example, "RoadHelper" gives "InfoHelper_RoadHelper".
    /// </summary>
    private static string GetKeyFor(string helper)
    {
        return m_key + "_" + helper;
    }

    public static bool IsSuppressed(string helper)
    {
        return PlayerPrefs.GetInt(GetKeyFor(helper), 0) == 1;
    }
    public static void Suppress(string helper)
    {
        PlayerPrefs.SetInt(GetKeyFor(helper), 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Only these ten names are cleared. A name passed to Suppress that is not among them keeps its
    /// flag.
    /// </summary>
    public static void ResetAll()
    {
        PlayerPrefs.DeleteKey(GetKeyFor(m_roadHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_buldingHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_buldingEditingHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_nightHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_linkingModeHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_controlHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_roadRemovalHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_terminalConstructionHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_researchHelperKey));
        PlayerPrefs.DeleteKey(GetKeyFor(m_contractWindowHelperKey));
    }
}
