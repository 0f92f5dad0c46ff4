using System;
[assembly: System.CLSCompliantAttribute(true)]

/// <summary>
/// Version constants recorded from the Git repository at build time.
/// </summary>
internal class ThisAssembly {
    
    public ThisAssembly() {
    }
    
    /// <summary>
    /// Tag combines the base tag, the commits since it and the short commit hash: v3.1.0, then 8
    /// commits, then 62e772d.
    /// </summary>
    public class Git {
        
        /// <summary>
        /// Defines whether there are uncommitted changes in the repository.
        /// </summary>
        public const bool IsDirty = true;
        
        /// <summary>
        /// Defines whether there are uncommitted changes in the repository as string constant.
        /// </summary>
        public const string IsDirtyString = "true";
        
        /// <summary>
        /// Gets the Git repository branch at the time of build.
        /// </summary>
        public const string Branch = "release/rel1";
        
        /// <summary>
        /// Gets the Git repository commit SHA-1 hash at the time of build.
        /// </summary>
        public const string Commit = "62e772d";
        
        /// <summary>
        /// Gets the Git repository commit SHA-1 hash at the time of build.
        /// </summary>
        public const string Sha = "62e772d6b909c731318be0d5eb158fca9506acf3";
        
        /// <summary>
        /// Gets the number of commits.
        /// </summary>
        public const string Commits = "8";
        
        /// <summary>
        /// Gets the closest tag from the history of the branch at the time of build.
        /// </summary>
        public const string Tag = "v3.1.0-8-g62e772d";
        
        /// <summary>
        /// Gets the tag name, if any, without any commit information.
        /// </summary>
        public const string BaseTag = "v3.1.0";
        
        public Git() {
        }
        
        public class BaseVersion {
            
            public const string Major = "3";
            
            public const string Minor = "1";
            
            public const string Patch = "0";
            
            public BaseVersion() {
            }
        }
        
        /// <summary>
        /// SemVer is derived from the base tag, as Source states, rather than from the branch name.
        /// </summary>
        public class SemVer {
            
            public const string Major = "3";
            
            public const string Minor = "1";
            
            /// <summary>
            /// Patch is BaseVersion.Patch plus the commit count: 0 + 8 = 8, giving 3.1.8.
            /// </summary>
            public const string Patch = "8";
            
            public const string Label = "";
            
            public const string DashLabel = "";
            
            public const string Source = "Tag";
            
            public SemVer() {
            }
        }
    }
}
