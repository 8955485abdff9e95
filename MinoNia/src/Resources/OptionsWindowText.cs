namespace MinoNia.Resources {
    using System.Reflection;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    ///   强类型资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class OptionsWindowText {

        /// <summary>
        /// Created on first use of ResourceManager and cached for the life of the process.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Null means lookups follow the current thread's CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal OptionsWindowText() {
        }

        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Two threads racing here may each build a manager; the last write wins, and
                // either one reads the same embedded resources.
                if ((resourceMan == null)) {
                    // The base name must match the embedded .resources name exactly, or every
                    // GetString call throws MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MinoNia.Resources.OptionsWindowText", typeof(OptionsWindowText).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   使用此强类型资源类，为所有资源查找
        ///   重写当前线程的 CurrentUICulture 属性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            // Returns null until a caller assigns a culture.
            get {
                return resourceCulture;
            }
            set {
                // Setting this changes every property in this class at once, since they all pass
                // resourceCulture to GetString.
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   查找类似 Clear Data 的本地化字符串。
        /// </summary>
        public static string Options_Button_ClearAll {
            get {
                // The key string must match the name in the .ResX file; GetString returns null for
                // a key it cannot find.
                return ResourceManager.GetString("Options_Button_ClearAll", resourceCulture);
            }
        }

        /// <summary>
        ///   查找类似 Open Layout Saving Directory 的本地化字符串。
        /// </summary>
        public static string Options_Button_OpenDir {
            get {
                return ResourceManager.GetString("Options_Button_OpenDir", resourceCulture);
            }
        }

        /// <summary>
        ///   查找类似 Layout 的本地化字符串。
        /// </summary>
        public static string Options_PageLayout {
            get {
                return ResourceManager.GetString("Options_PageLayout", resourceCulture);
            }
        }

        /// <summary>
        ///   查找类似 Log 的本地化字符串。
        /// </summary>
        public static string Options_PageLog {
            get {
                return ResourceManager.GetString("Options_PageLog", resourceCulture);
            }
        }

        /// <summary>
        ///   查找类似 User Data 的本地化字符串。
        /// </summary>
        public static string Options_UserData_Title {
            get {
                return ResourceManager.GetString("Options_UserData_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   查找类似 Options 的本地化字符串。
        /// </summary>
        public static string OptionsWindow_Title {
            get {
                return ResourceManager.GetString("OptionsWindow_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   查找类似 Parameter 的本地化字符串。
        /// </summary>
        public static string PanelParameter {
            get {
                return ResourceManager.GetString("PanelParameter", resourceCulture);
            }
        }
    }
}
