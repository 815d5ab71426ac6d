// the tests call the device's internal members (ScannerManager, PortManager) as the program's own code does
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ALRELIA.GP.Tests")]
