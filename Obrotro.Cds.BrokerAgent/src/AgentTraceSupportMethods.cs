/*
 * Turns a browser name into trace text, substituting a fixed placeholder for null or empty input
 * so trace lines never show a blank name.
 */
namespace Obrotro.Cds.BrokerAgent
{
    public static class AgentTraceSupportMethods
    {
        public static string TraceBrowserName(string browserName)
        {
            if (!string.IsNullOrEmpty(browserName))
            {
                return browserName;
            }
            else
            {
                return "<NO BROWSER NAME>";
            }
        }
    }
}
