/*
 * Small summary of a save file used without loading its full data: path, display name, dates and
 * version.
 */
using System;
using System.IO;

public struct ShortSaveInfo
{
    /// <summary>
    /// Sentinel entry with no path and DateTime.MinValue as its date.
    /// </summary>
    public static ShortSaveInfo Null = new ShortSaveInfo(null, DateTime.MinValue);

    public string filePath;
    public string fileName;
    public DateTime date;
    public DateTime gameDate;
    public Version version;

    public ShortSaveInfo(string filePath, DateTime date)
    {
        this.filePath = filePath;
        this.date = date;
        this.gameDate = DateTime.MinValue;

        // "saves/slot1.sav" gives "slot1".
        this.fileName = Path.GetFileNameWithoutExtension(filePath);
        // gameDate and version stay at MinValue and invalid until assigned.
        version = Version.invalid;
    }
}
