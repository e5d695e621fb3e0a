using System;

namespace BuildPlus
{
	/// <summary>
	/// A version number with the date it was built
	/// </summary>
	[Serializable]
	public class BuildVersion
	{
		public int major;
		public int minor;
		public int build;
		public string dateString;

		public override string ToString()
		{
			return major + "." + minor + "." + build;
		}
	}

	/// <summary>
	/// The build information: the current version and its release notes
	/// </summary>
	[Serializable]
	public class BuildInfo
	{
		public BuildVersion CurrentVersion = new BuildVersion();
		public string releaseNotes = string.Empty;
	}
}
