//------------------------------------------------------------------------------
// Strongly typed access to Properties/Resources.resx, embedded as Brirero.Parcel.UPSLib.Properties.Resources.resources.
//------------------------------------------------------------------------------

namespace Brirero.Parcel.UPSLib.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Brirero.Parcel.UPSLib.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Product suite name used when the assembly carries no AssemblyProductSuite.
        /// </summary>
        internal static string DefaultProductSuite {
            get {
                return ResourceManager.GetString("DefaultProductSuite");
            }
        }
    }
}
