// Logger and Utils are used without a using line throughout both parts of the library.
global using Brirero.DLib.LogLib;
global using Brirero.DLib.UtilityLib;
