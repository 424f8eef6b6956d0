/*
 * Serializable data classes for an error event sent to Sentry, with SentryEvent holding the user
 * block, tags, extra data, breadcrumbs and identifiers. Its constructor gives each event its own
 * id and timestamp, and leaves tags and extra empty for callers to fill in later.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Sentry
{
    [Serializable]
    public class User
    {
        public string email;
        public string steamDisplayName;
        public string steamId;
    }

    [Serializable]
    public class Tags
    {
        public string deviceUniqueIdentifier;
        public string saveVersion;
        public string createdInVersion;
    }

    [Serializable]
    public class Extra
    {
        public string unityVersion;
        public string screenOrientation;
        public StackTraceContainer customStacktrace;
    }

    [Serializable]
    public class SentryEvent
    {
        /// <summary>
        /// Set to a new GUID in the N format, 32 hex digits with no hyphens.
        /// </summary>
        public string event_id;
        public string message;
        public string timestamp;
        public string logger;
        public string level;
        public string release;
        public string platform = "csharp";
        public SdkVersion sdk = new SdkVersion();
        public Context contexts;
        public List<Breadcrumb> breadcrumbs;
        public User user = new User();
        public Tags tags;
        public Extra extra;

        public SentryEvent(string message, List<Breadcrumb> breadcrumbs = null)
        {
            // Whichever branch runs, both get the same fallback values, and name also becomes the
            // local part of the email.
            string name = null;
            string steamId = null;

            try
            {
                name = "NonSteamBuild";
                steamId = "NoSteamId";
            }
            catch (Exception)
            {
                UnityEngine.Debug.LogWarning("Couldn't get steam display name");
                name = "NonSteamBuild";
                steamId = "NoSteamId";
            }
            user.email = name + "@players.example";
            user.steamDisplayName = name;
            user.steamId = steamId;
            event_id = Guid.NewGuid().ToString("N");
            this.message = message;
            // UTC time to whole seconds with no zone suffix; the escaped colons stay literal
            // instead of taking a culture's time separator.
            timestamp = DateTime.UtcNow.ToString(@"yyyy-MM-ddTHH\:mm\:ss");
            level = "error";
            // Stored as passed, so it is null when no list is given.
            this.breadcrumbs = breadcrumbs;
            contexts = new Context();
            release = Application.version;
            tags = new Tags();
            extra = new Extra();
        }
    }

}
