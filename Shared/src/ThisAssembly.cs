/// <summary>
/// Holds source-control facts as string constants readable by code in this assembly: base and
/// semantic version parts, branch, short and full commit hash, commit count and tag.
/// </summary>
class ThisAssembly {
    public class Git {
        public class BaseVersion {
            public const string Major = "1";
            public const string Minor = "1";
            public const string Patch = "3";
        }
        public class SemVer {
            public const string Major = "1";
            public const string Minor = "1";
            public const string Patch = "3";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "Tag";
        }
        public const string Branch = "tags/1.1.3";
        public const string Commit = "e952261";
        public const string Sha = "e952261d6f55504282e053535d1b3e23ca96e14e";
        public const string Commits = "0";
        public const string Tag = "1.1.3";
        public const string BaseTag = "1.1.3";
    }
}
