// Os testes usam as classes internas do programa (formulários, DomainHost).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("IxleRix.Tests")]
