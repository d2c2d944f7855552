using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Web.Script.Serialization;
using Telemetry.HeaderGeneration;

namespace Telemetry
{
    /// <summary>
    /// Builds the package header from the MEF-imported header providers that the collect type
    /// allows and whose role is present, then adds the AppendHeaders set by
    /// Set-ObrotroCallHomeSchedule.
    /// </summary>
    [Export]
    public class HeaderGenerator
    {
        private const string AppendHeadersValue = @"HKLM:Software\Obrotro\Telemetry[AppendHeaders]";

        [ImportMany(typeof(IHeaderProvider))]
        private IHeaderProvider[] _headerProviders = new IHeaderProvider[0];

        public Header CreateHeader(PackageContext context)
        {
            var header = new Header();
            Func<IHeaderProvider, bool> enabled = context.CollectType == CollectTypeEnum.Ceip
                ? (Func<IHeaderProvider, bool>)HeaderCatalog.EnabledInCeip
                : HeaderCatalog.EnabledInCallHome;

            foreach (var provider in _headerProviders.Where(enabled))
            {
                // A provider that fails is journaled; the others still fill the header.
                try
                {
                    if (provider.GetIsRolePresent())
                    {
                        provider.PopulateHeader(header, context);
                    }
                }
                catch (Exception e)
                {
                    context.Journal.AddMessage("Header", "{0} failed: {1}", provider.GetType().Name, e.Message);
                }
            }

            if (context.ContainsKey("Reason"))
            {
                header.Add("Reason", context["Reason"]);
            }

            var appendHeaders = RegistryHelpers.GetString(AppendHeadersValue);
            if (!string.IsNullOrEmpty(appendHeaders))
            {
                foreach (var pair in new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(appendHeaders))
                {
                    header.Add(pair.Key, pair.Value);
                }
            }
            return header;
        }
    }
}
