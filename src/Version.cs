/*
 * Holds a four-part numeric version, release.major.minor.build, which can be parsed from or
 * printed as a dotted string. Comparisons go part by part from release down to build, and equality
 * needs all four parts to match. A static invalid instance marks an unknown version by setting
 * release to UInt32.MaxValue.
 */
using System;

[Serializable]
public class Version
{
	public static Version invalid { get; private set; }
	private string status = "EA Beta";
	static Version()
	{
		// isValid checks only this release value, so any version with release UInt32.MaxValue
		// counts as invalid.
		invalid = new Version() { release = UInt32.MaxValue };
	}
	private Version() {}

	public bool isValid => release != UInt32.MaxValue;

	public Version(UInt32 release, UInt32 major, UInt32 minor, UInt32 build)
	{
		this.release = release;
		this.major = major;
		this.minor = minor;
		this.build = build;
	}
	
	public Version(string versionString)
	{
		// For example, "3.1" gives release 3, major 1, minor 0 and build 0. Parts past the fourth
		// are ignored.
		var parts = versionString.Split('.');
		//necessary since some parts could be missing, and default to zero
		int index = 0;
		if(parts.Length > index)		{ release 	= Convert.ToUInt32(parts[index]); index++; }
		if(parts.Length > index)		{ major 	= Convert.ToUInt32(parts[index]); index++; }
		if(parts.Length > index)		{ minor 	= Convert.ToUInt32(parts[index]); index++; }
		if(parts.Length > index)		{ build 	= Convert.ToUInt32(parts[index]); index++; }
	}

	public static string IncreaseBuildVersion(string versionString)
	{
		var parts = versionString.Split('.');
		int build = Convert.ToInt32(parts[parts.Length-1]);
		parts[parts.Length-1] = (++build).ToString();
		return String.Join(".", parts);
	}

    public bool CanLoadSaveFrom(Version other)
    {
        return release == other.release && major == other.major && minor == other.minor;
    }

	public bool LessThan(uint release, uint major, uint minor, uint build)
	{
		if(this.release == release)
		{
			if(this.major == major)
			{
				if(this.minor == minor)
				{
					return this.build < build;
				}
				//else
				return this.minor < minor;
			}
			//else
			return this.major < major;
		}
		//else
		return this.release < release;
		
	}

	static public bool operator > (Version a, Version b)
	{
		if(a.release == b.release)
		{
			if(a.major == b.major)
			{
				if(a.minor == b.minor)
				{
					return a.build > b.build;
				}
				//else
				return a.minor > b.minor;
			}
			//else
			return a.major > b.major;
		}
		//else
		return a.release > b.release;
	}
	
	static public bool operator < (Version a, Version b)
	{
		if(a.release == b.release)
		{
			if(a.major == b.major)
			{
				if(a.minor == b.minor)
				{
					return a.build < b.build;
				}
				//else
				return a.minor < b.minor;
			}
			//else
			return a.major < b.major;
		}
		//else
		return a.release < b.release;
	}
	
	public override bool Equals(object obj)
	{
		Version v = obj as Version;
		if((object)v != null)
		{
			// Uses the overloaded == below, which compares all four parts.
			return this == v;
		}

		return false;
    }

    public override int GetHashCode()
    {
        // XOR of the four parts, so versions with equal parts always hash alike, as Equals needs.
        return release.GetHashCode() ^ major.GetHashCode() ^ minor.GetHashCode() ^ build.GetHashCode();
    }

    static public bool operator != (Version a, Version b)
	{
		return a.release != b.release || a.major != b.major || a.minor != b.minor || a.build != b.build;
	}

	static public bool operator == (Version a, Version b)
	{
		return a.release == b.release && a.major == b.major && a.minor == b.minor && a.build == b.build;
	}
	
	public override string ToString ()
	{
		return $"{release}.{major}.{minor}.{build}";
    }
    
    public string WithStatus ()
    {
        return $"{release}.{major}.{minor}.{build}";
	}

	public uint release;
	public uint major;
	public uint minor;
	public uint build;
}
