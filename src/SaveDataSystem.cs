/*
 * Stores and restores game saves as binary files under a per-platform app folder. GetAppPath
 * resolves and creates each folder, and the save, load, listing, rename and delete helpers build
 * file paths from it plus the extension. SaveAtPath writes three marker bytes, a serialized
 * SaveHeader and then the SaveData. ReadHeader and LoadFromPath read them back in that same order,
 * rewinding to the start when the marker is missing so that files without a header still
 * deserialize as SaveData. While LoadFromPath runs, isLoading and loadingFileName expose the file
 * in progress to other code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json.Linq;
using Sentry;
using DrateLix.Saving;
using DrateLix.Utilities;

public static class SaveDataSystem
{
    /// <summary>
    /// Outcome codes of SaveAtPath. Each call returns exactly one of them, never a combination,
    /// even though the nonzero values are powers of two.
    /// </summary>
    public enum SaveResult
    {
        Success = 0,
        FolderDoesntExist = 1,
        SerializationFailed = 2,
        CantOpenFile = 4
    };

    //PUBLIC DATA:
    public static string CustomAppPath = string.Empty;
    public static string Extension = "dratelix";
    public static string QuickSaveName = "QuickSave";
    public static string AutoSaveName = "AutoSave";
    public static string CrashSaveName = "CrashSave";
    /// <summary>
    /// Non-null only while LoadFromPath is running. It holds the slash-fixed path being read and is
    /// cleared before every return of that method.
    /// </summary>
    public static string loadingFileName { get; private set; } = null;
    /// <summary>
    /// Raised at the start of LoadFromPath and lowered before each of its returns.
    /// </summary>
    public static bool isLoading { get; private set; } = false;

    //PRIVATE DATA:
    private static string CompanyName = "CyvoDor";
    private static string ProjectName = "DrateLix";
    private static string SavesFolder = "Saves";
    private static string ScenariosFolder = "Scenarios";
    private static string LogsFolder = "Logs";
    private static string StatisticsFolder = "Statistics";
    private static string Documents = "Documents";

    public static string GetScenariosFolderPath()
    {
        return GetAppPath(ScenariosFolder);
    }

    public static string GetSavesFolderPath()
    {
        return GetAppPath(SavesFolder);
    }

    public static string GetLogsFolderPath()
    {
        return GetAppPath(LogsFolder);
    }

    public static string GetStatisticsFolderPath()
    {
        return GetAppPath(StatisticsFolder);
    }

    /// <summary>
    /// Builds the folder path for subFolder and makes sure it exists. A non-empty CustomAppPath
    /// wins outright: with "D:/Games" and "Saves" it returns "D:/Games/Saves/" without creating the
    /// folder or fixing slashes. Otherwise the company, project and subfolder names are appended to
    /// a platform base folder, for example Documents\&lt;company&gt;\&lt;project&gt;\Saves\ on
    /// Windows.
    /// </summary>
    public static string GetAppPath(string subFolder = "")
    {
        if (!string.IsNullOrEmpty(CustomAppPath))
        {
            return CustomAppPath + "/"
                                 + subFolder + "/";
        }

        // Stays empty on platforms not matched below, so the result then starts with a bare
        // separator.
        string path = string.Empty;

        if (Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.WindowsEditor)
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer
                 || Application.platform == RuntimePlatform.OSXEditor)
        {
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            path = documentsPath + Path.DirectorySeparatorChar + Documents;
        }
        else if (Application.platform == RuntimePlatform.LinuxPlayer
                 || Application.platform == RuntimePlatform.LinuxEditor)
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (Application.platform == RuntimePlatform.WSAPlayerX64)
        {
            path = Application.persistentDataPath;
        }

        // Company and project folders are appended on every platform except the Windows Store
        // player, whose base is Application.persistentDataPath.
        if (Application.platform != RuntimePlatform.WSAPlayerX64)
        {
            path = path
                   + Path.DirectorySeparatorChar
                   + CompanyName
                   + Path.DirectorySeparatorChar
                   + ProjectName
                   + Path.DirectorySeparatorChar
                   + subFolder
                   + Path.DirectorySeparatorChar;
        }
        else
        {
            path = path
                   + Path.DirectorySeparatorChar
                   + subFolder
                   + Path.DirectorySeparatorChar;
        }

        // Collapses doubled backslashes into one. With the default empty subFolder, the two
        // trailing separators become one on Windows; forward slashes are left untouched.
        path = path.Replace("\\\\", "\\");

        // Because of this step, every folder getter creates its folder as a side effect.
        // CreateDirectory also creates any missing parent folders.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        path = ResourceLoader.FixSlashes(path);
        Debug.Log("App path: " + path);

        return path;
    }

    /// <summary>
    /// Maps a bare save name to its file, so QuickSave becomes &lt;saves
    /// folder&gt;QuickSave.dratelix. No separator is added because GetSavesFolderPath already ends
    /// with one.
    /// </summary>
    public static string GetFullPathByName(string fileName)
    {
        var fullPath = GetSavesFolderPath() + fileName + "." + Extension;

        return ResourceLoader.FixSlashes(fullPath);
    }

    /// <summary>
    /// Writes saveData to saveFilePath, replacing any existing file. Failures at each stage become
    /// a SaveResult instead of an exception.
    /// </summary>
    public static SaveResult SaveAtPath(SaveData saveData, string saveFilePath)
    {
        FileInfo file = new FileInfo(saveFilePath);

        // Ensure the directory exists
        try
        {
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Exception occured" + e);

            return SaveResult.FolderDoesntExist;
        }

        // save and close file
        FileStream fs;

        // define save header
        var saveHeader = new SaveHeader();

        // Set before serialization so the target path is stored inside the saved data.
        saveData.initialFileName = saveFilePath;

        try
        {
            fs = (new FileStream(saveFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete));

            saveHeader.name = saveData.name;
            saveHeader.saveTime = saveData.saveDate;
            // Only the year is recorded: the game date is stored as January 1 of the current
            // in-game year.
            saveHeader.gameTime = new DateTime(DrateLix.Time.TimeManager.CurrentYear, 1, 1);
            // Parsing the app version can throw; that is caught below and reported as
            // CantOpenFile.
            saveHeader.version = new Version(Application.version);
            saveHeader.createdInVersion = Global.createdInVersion;
            // The marker bytes go first so that ReadHeader can tell headered files from files
            // without a header.
            fs.Write(SaveHeader.magic, 0, 3);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Exception occured" + e);

            return SaveResult.CantOpenFile;
        }

        try
        {
            var bf = TypeSerializationSurrogate.CreateFormatter();
            // Order matters: header, then data, matching ReadHeader followed by Deserialize in
            // LoadFromPath.
            bf.Serialize(fs, saveHeader);
            bf.Serialize(fs, saveData);

            Debug.Log("The game has been saved. Filename: " + saveData.name);

            fs.Close();

            return SaveResult.Success;
        }
        catch (Exception e)
        {
            // A partly written file is closed and deleted so a failed save does not leave an
            // unreadable file.
            fs.Close();

            if (file.Exists)
            {
                file.Delete();
            }

            Debug.LogWarning("Exception occured" + e);

            return SaveResult.SerializationFailed;
        }
    }

    /// <summary>
    /// Loads a save by bare name from the saves folder. It then overwrites the stored name with
    /// that argument, so a renamed file reports its current name.
    /// </summary>
    public static SaveData Load(string name)
    {
        var saveFilePath = GetSavesFolderPath() + name + "." + Extension;

        Debug.Log("Load(1)_1");
        SaveData saveData = LoadFromPath(saveFilePath);

        Debug.Log("Load(1)_2");
        if (saveData != null)
        {
            saveData.name = name;
        }

        return saveData;
    }

    /// <summary>
    /// Returns null when the file is missing, when its header or body fails to deserialize, or,
    /// after a warning, when the file is empty. logError only silences the missing-file warning.
    /// </summary>
    public static SaveData LoadFromPath(string saveFilePath, bool logError = true)
    {
        Debug.Log("LoadFromPath(1)_1_" + saveFilePath);
        saveFilePath = ResourceLoader.FixSlashes(saveFilePath);
        Debug.Log("LoadFromPath(1)_2_" + saveFilePath);
     
        isLoading = true;
        loadingFileName = saveFilePath;

        if (File.Exists(saveFilePath))
        {
            Debug.Log("LoadFromPath(1)_2_exist");
            SaveData saveData = null;
            // GameTypesBinder decides how serialized type names are resolved to types during
            // deserialization.
            var binaryFormatter = new BinaryFormatter { Binder = new GameTypesBinder() };

            using (var file = File.Open(saveFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Debug.Log("LoadFromPath(1)_2_deserialize_1");
                SaveHeader header;
                try
                {
                    // Leaves the stream just past the header, or rewound to the start when no
                    // marker is present, so Deserialize below reads the SaveData in either case.
                    header = ReadHeader(file);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Couldn't read header of file \"" + saveFilePath +
                                     "\" seems to be corrupted");
                    Debug.LogError(e);
                    isLoading = false;
                    loadingFileName = null;
                    return null;
                }
                Debug.Log("LoadFromPath(1)_2_deserialize_1_" + header?.name);
                if (file != null && file.Length > 0)
                {
                    try
                    {
                        SentrySdk.AddBreadcrumb(
                            $"Loaded from save file, version: {header?.version}");
                        saveData = (SaveData) binaryFormatter.Deserialize(file);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("Couldn't desearialize file \"" + saveFilePath +
                                         "\" seems to be corrupted");
                        Debug.LogError(e);
                        isLoading = false;
                        loadingFileName = null;
                        return null;
                    }

                    // Stops playing sounds, except music, after a successful read.
                    SoundManager.mainAudio.PlaySound("Stop_All_But_Music");

                    Debug.Log("The game has been loaded. Filename: " + saveFilePath);

                    // The header is null for files without the marker, and callers must allow for
                    // that.
                    saveData.header = header;
                    saveData.initialFileName = saveFilePath;
                }
                else
                {
                    Debug.LogWarning("File \"" + saveFilePath + "\" is empty");
                }
            }
            Debug.Log("LoadFromPath(1)_3");
            isLoading = false;
            loadingFileName = null;
            return saveData;
        }
        else if (logError)
        {
            Debug.LogWarning("Could not load the game. Filename: " + saveFilePath);
        }

        isLoading = false;
        loadingFileName = null;
        return null;
    }

    /// <summary>
    /// Reads three bytes and compares them to the marker. On a match it deserializes and returns
    /// the SaveHeader that follows. Otherwise it rewinds the stream to offset 0 and returns null,
    /// leaving the caller to read the whole file as data.
    /// </summary>
    private static SaveHeader ReadHeader(FileStream file) {
        SaveHeader saveHeader = null;
        var binaryFormatter = new BinaryFormatter { Binder = new GameTypesBinder() };
        byte[] test = new byte [3];

        file.Read(test, 0, 3);
        if (SaveHeader.isMagicHeader(test))
        {
            saveHeader = (SaveHeader) binaryFormatter.Deserialize(file);
        }
        else
        {
            file.Seek(0, SeekOrigin.Begin);
        }

        return saveHeader;
    }

    /// <summary>
    /// Returns the path of the .dratelix file with the latest last-write time, or null when the
    /// saves folder has none.
    /// </summary>
    public static string GetLastSavePath()
    {
        var directory = new DirectoryInfo(Path.GetFullPath(GetSavesFolderPath()));

        var filterString = "*." + Extension;
        var files = directory.GetFiles(filterString);

        if (files.Length > 0)
        {
            return files.OrderByDescending(f => f.LastWriteTime).First().ToString();
        }

        return null;
    }

    /// <summary>
    /// Builds a list entry from the file's write time plus the header's version and game date. An
    /// empty path or a file without the marker yields ShortSaveInfo.Null, and a missing file makes
    /// File.Open throw.
    /// </summary>
    public static ShortSaveInfo GetShortSaveInfo(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return ShortSaveInfo.Null;
        }
        var date = File.GetLastWriteTime(filePath);
        var shortInfo = new ShortSaveInfo(filePath, date);

        using (var file = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var header = ReadHeader(file);
            if (header == null) {
                return ShortSaveInfo.Null;
            }
            shortInfo.version = header.version;
            shortInfo.gameDate = header.gameTime;
        }

        return shortInfo;
    }

    /// <summary>
    /// Lists every top-level save file, newest first by each entry's date. Files without a header
    /// are added as ShortSaveInfo.Null entries, and the list is empty when there are no saves.
    /// </summary>
    public static List<ShortSaveInfo> LoadSavesFiles()
    {
        var info = new List<ShortSaveInfo>();

        var saveFolder = GetSavesFolderPath();
        if (Directory.Exists(saveFolder))
        {
            var filterString = "*." + Extension;
            var files = Directory.GetFiles(saveFolder, filterString, SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                var sInfo = GetShortSaveInfo(file);
                info.Add(sInfo);
            }

            info = info.OrderByDescending(info => info.date).ToList();
        }

        return info;
    }

    /// <summary>
    /// True only when the quick save file exists and the running app version accepts the version in
    /// its header.
    /// </summary>
    public static bool DoesQuickSaveExist()
    {
        string fullPath = GetFullPathByName(QuickSaveName);

        Debug.Log("DoesQuickSaveExist(1)_1_" + fullPath);

        if (!File.Exists(fullPath))
        {
            return false;
        }

        Debug.Log("DoesQuickSaveExist(1)_2");
        ShortSaveInfo info = GetShortSaveInfo(fullPath);
        
        Debug.Log("DoesQuickSaveExist(1)_3");
        var version = new Version(Application.version);
        
        Debug.Log("DoesQuickSaveExist(1)_4");

        return version.CanLoadSaveFrom(info.version);
    }

    /// <summary>
    /// Returns null when there is no quick save or when its version is rejected.
    /// </summary>
    public static SaveData QuickLoad()
    {
        Debug.Log("QuickLoad(1)_1");
        if (DoesQuickSaveExist())
        {
            Debug.Log("QuickLoad(1)_2");
            return Load(QuickSaveName);
        }

        return null;
    }

    /// <summary>
    /// Does nothing when the file is absent.
    /// </summary>
    public static void Remove(string fileName)
    {
        if (File.Exists(GetFullPathByName(fileName)))
        {
            File.Delete(GetFullPathByName(fileName));
        }
    }

    /// <summary>
    /// No-op when the source file is missing. File.Move throws if a file named newName already
    /// exists.
    /// </summary>
    public static void Rename(string fileName, string newName)
    {
        if (File.Exists(GetFullPathByName(fileName)))
        {
            File.Move(GetFullPathByName(fileName), GetFullPathByName(newName));
        }
    }

    /// <summary>
    /// Reports whether the save path for fileName can be created or opened with read-write access.
    /// Any exception, such as an invalid name or a locked file, gives false.
    /// </summary>
    public static bool CheckIfValid(string fileName)
    {
        var filePath = GetFullPathByName(fileName);
        //Open the File
        try
        {
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
            {
                //If you get to this point without an exception being thrown, the save is valid
                return true;
            }
        }
        catch (Exception) 
        {
            return false;
        }
    }
}
