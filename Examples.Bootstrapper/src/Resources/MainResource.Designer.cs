namespace Examples.Bootstrapper.Resources {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class MainResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal MainResource() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Examples.Bootstrapper.Resources.MainResource", typeof(MainResource).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Bluetooth Utility is not installed. Click Install to install it..
        /// </summary>
        public static string INS_001_01 {
            get {
                return ResourceManager.GetString("INS_001_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Installing the Bluetooth Utility....
        /// </summary>
        public static string INS_002_01 {
            get {
                return ResourceManager.GetString("INS_002_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preparing....
        /// </summary>
        public static string INS_002_02 {
            get {
                return ResourceManager.GetString("INS_002_02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Installing....
        /// </summary>
        public static string INS_003_01 {
            get {
                return ResourceManager.GetString("INS_003_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Bluetooth Utility has been installed..
        /// </summary>
        public static string INS_004_01 {
            get {
                return ResourceManager.GetString("INS_004_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Bluetooth Utility is installed. Click Uninstall to remove it..
        /// </summary>
        public static string INS_005_01 {
            get {
                return ResourceManager.GetString("INS_005_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uninstalling the Bluetooth Utility....
        /// </summary>
        public static string INS_006_01 {
            get {
                return ResourceManager.GetString("INS_006_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removing....
        /// </summary>
        public static string INS_007_01 {
            get {
                return ResourceManager.GetString("INS_007_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Bluetooth Utility has been removed..
        /// </summary>
        public static string INS_008_01 {
            get {
                return ResourceManager.GetString("INS_008_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Bluetooth Utility is running. Close it, then run this installer again..
        /// </summary>
        public static string INS_009_01 {
            get {
                return ResourceManager.GetString("INS_009_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setup failed with error {0}..
        /// </summary>
        public static string INS_010_01 {
            get {
                return ResourceManager.GetString("INS_010_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Bluetooth Utility is running. The update goes on once it is closed..
        /// </summary>
        public static string INS_011_01 {
            get {
                return ResourceManager.GetString("INS_011_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This installer needs Windows 7 or later..
        /// </summary>
        public static string INS_012_01 {
            get {
                return ResourceManager.GetString("INS_012_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updating the Bluetooth Utility....
        /// </summary>
        public static string INS_013_01 {
            get {
                return ResourceManager.GetString("INS_013_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updating....
        /// </summary>
        public static string INS_013_02 {
            get {
                return ResourceManager.GetString("INS_013_02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Install.
        /// </summary>
        public static string INS_014_01 {
            get {
                return ResourceManager.GetString("INS_014_01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uninstall.
        /// </summary>
        public static string INS_014_02 {
            get {
                return ResourceManager.GetString("INS_014_02", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string INS_014_03 {
            get {
                return ResourceManager.GetString("INS_014_03", resourceCulture);
            }
        }
    }
}
