// the tests reach the database through the internal MyDB, as the managers do
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ALRELIA.GP.Tests")]
