/*
 * Holds the metadata saved at the start of a save file and a fixed magic byte sequence.
 * isMagicHeader checks whether a byte array is that sequence.
 */
using System;
using UnityEngine;

namespace DrateLix.Saving
{
    [Serializable]
    public class SaveHeader
    {
        public static byte[] magic = new byte[] {0x07, 0x18, 0x1B};

        public String name;
        public Version version;
        public Version createdInVersion;
        public DateTime saveTime;
        public DateTime gameTime;

        static public bool isMagicHeader(byte[] tested) {
            // The check passes only on an exact length match followed by equal bytes, so a longer
            // buffer that begins with the magic bytes is rejected.
            bool match = tested.Length == magic.Length;

            if (match) {
                for (int i = 0; i < magic.Length; i++) {
                    if (magic[i] != tested[i])
                    {
                        match = false;
                        break;
                    }
                }
            }

            return match;
        }
    }
}
