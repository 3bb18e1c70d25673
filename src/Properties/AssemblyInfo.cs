// Lets the test project (tests/) call the program's internal services.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Opencart_Pazaryeri_Entegrasyonu.Tests")]
