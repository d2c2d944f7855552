using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Utilities;

/// <summary>
/// Active Directory lookups: account name for a SID, SID for an account name, and the ADsPaths of
/// the organizational units with a given name.
/// </summary>
public interface IAdProxies
{
    string LookupAccountName(string sid);

    string LookupAccountSid(string name);

    IList<string> LookupOrgUnit(string name);
}
