using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Obrotro.UpdateServices.UpdateAgent.Tests")]
