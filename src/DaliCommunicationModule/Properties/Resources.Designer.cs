namespace DaliCommunicationModule.Properties {
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceLoader {
            get {
                if (resourceMan == null) {
                    var manager = new System.Resources.ResourceManager(ResourceStrings.GetString(33920), typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo ResourceCulture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static byte[] BinaryResourceA {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34157), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceB {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34137), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceC {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34122), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceD {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34097), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceE {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34087), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceF {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34079), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceG {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34292), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceH {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34278), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceI {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34261), resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] BinaryResourceJ {
            get {
                object obj = ResourceLoader.GetObject(ResourceStrings.GetString(34251), resourceCulture);
                return (byte[])obj;
            }
        }
    }
}
