/*
 * Pairs a component type with its version string, for sending component versions to the
 * controller.
 */
using System;

namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    public class CompVersion
    {
        public ComponentType ComponentType { get; set; }
        public string Version { get; set; }
        public CompVersion(ComponentType compType,string ver)
        {
            ComponentType = compType;
            Version = ver;
        }
    }
}
