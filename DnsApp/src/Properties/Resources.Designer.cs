namespace DnsApp.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("DnsApp.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap _112_RefreshArrow_Blue {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("_112_RefreshArrow_Blue", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Annotate_Default {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Annotate_Default", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Annotate_Error {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Annotate_Error", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap _1532_Flag_Green {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("_1532_Flag_Green", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap _1532_Flag_Red {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("_1532_Flag_Red", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Annotate_QuestionRed {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Annotate_QuestionRed", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap _20 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("_20", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap _20_5 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("_20_5", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap openHS {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("openHS", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap saveHS {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("saveHS", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap CutHS {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("CutHS", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap Refresh1 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Refresh1", resourceCulture)));
            }
        }

        internal static System.Drawing.Bitmap EditInformationHS {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("EditInformationHS", resourceCulture)));
            }
        }
    }
}
