namespace ConveyMaintenance.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EasyRoll")]
        public string EasyRollname {
            get {
                return ((string)(this["EasyRollname"]));
            }
            set {
                this["EasyRollname"] = value;
            }
        }
        
        /// <summary>
        /// Names of the network interfaces to discover on, separated by commas; empty means every
        /// interface with an IPv4 address.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NetInterfaces {
            get {
                return ((string)(this["NetInterfaces"]));
            }
            set {
                this["NetInterfaces"] = value;
            }
        }
    }
}
