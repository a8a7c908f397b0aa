using System.Reflection;

// ReqExtDefines reads the version (GetExtLibVersion, GetProductStamp) and the product suite from here.
[assembly: AssemblyTitle("Brirero.Parcel")]
[assembly: AssemblyProduct("BrireRo Parcel CS")]
[assembly: AssemblyProductSuite("BrireRo Parcel CS")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
