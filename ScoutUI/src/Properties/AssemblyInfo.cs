using System.Runtime.CompilerServices;

// The view models are internal; the tests drive them directly.
[assembly: InternalsVisibleTo("ScoutUI.Tests")]
