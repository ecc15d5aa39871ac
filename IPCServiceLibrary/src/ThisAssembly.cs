/*
 * Holds string constants describing the source-control state and semantic version the assembly was
 * built from, so code can read them directly without reflection.
 */
using System.Diagnostics.CodeAnalysis;

internal class ThisAssembly {

	public class Git
	{
		public const string Branch = "tags/1.1.3";
		public const string Commit = "e952261";
		public const string Sha = "e952261d6f55504282e053535d1b3e23ca96e14e";
		/// <summary>
		/// Commits counts commits made after the base tag. Here it is zero, so the build is the
		/// tagged revision itself.
		/// </summary>
		public const string Commits = "0";

		public const string Tag = "1.1.3";
		public const string BaseTag = "1.1.3";

		public class BaseVersion
		{
			public const string Major = "1";
			public const string Minor = "1";
			public const string Patch = "3";
		}

		public class SemVer
		{
			public const string Major = "1";
			public const string Minor = "1";
			public const string Patch = "3";
			public const string Label = "";
			public const string DashLabel = "";
			public const string Source = "Tag";
		}
	}
}
