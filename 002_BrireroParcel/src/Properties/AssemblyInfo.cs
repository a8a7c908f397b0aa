using System.Reflection;

// ReqExtDefines reads the version (GetExtLibVersion, GetProductStamp) and the product suite from here.
[assembly: AssemblyProductSuite("BrireRo Parcel CS")]
[assembly: AssemblyVersion("1.0.0.0")]
