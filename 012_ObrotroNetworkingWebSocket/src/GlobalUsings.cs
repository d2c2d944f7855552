global using JetBrains.Annotations;
