[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TelroLia.Tests")]
