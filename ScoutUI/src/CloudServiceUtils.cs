/*
 * Walks every domain of the current forest and runs one paged LDAP search per domain, appending
 * host names to the caller's list. Errors are caught per domain, so one unreachable domain does
 * not stop the others, and they are returned as text instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using ScoutUtil.Utils.Common;

namespace ScoutUI
{
    /// <summary>
    /// Finds the cloud health check's machines in the local Active Directory forest.
    /// </summary>
    public class CloudServiceUtils
    {
        /// <summary>
        /// Adds the DNS name of every Windows computer account (domain controllers excluded) in
        /// each domain of the local forest. Returns an empty string, or the errors met.
        /// </summary>
        public string FillVdaListFromLocalDomainForest(List<string> vdaList)
        {
            string error = string.Empty;
            try
            {
                // Fails when the machine is not in a domain; the outer catch turns that failure
                // into the returned message.
                using (Forest forest = Forest.GetCurrentForest())
                {
                    foreach (Domain domain in forest.Domains)
                    {
                        try
                        {
                            using (DirectoryEntry entry = domain.GetDirectoryEntry())
                            using (DirectorySearcher searcher = new DirectorySearcher(entry,
                                "(&(objectCategory=computer)(operatingSystem=Windows*)(!(primaryGroupID=516)))", new[] { "dNSHostName" }))
                            {
                                // A non-zero page size makes the search paged, so domains larger
                                // than the server's result limit are read in full.
                                searcher.PageSize = 1000;
                                foreach (SearchResult result in searcher.FindAll())
                                {
                                    // Accounts without a DNS name are skipped; the list is
                                    // appended to, not cleared, and duplicates are kept.
                                    if (result.Properties["dNSHostName"].Count > 0)
                                    {
                                        vdaList.Add((string)result.Properties["dNSHostName"][0]);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Error("Search of domain " + domain.Name + " failed: " + ex.Message);
                            // Each failure adds "domain: message "; the final Trim drops the last
                            // space.
                            error += domain.Name + ": " + ex.Message + " ";
                        }
                        finally
                        {
                            // Each Domain is disposed even when its search fails.
                            domain.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Local domain forest lookup failed: " + ex.Message);
                error += ex.Message;
            }
            return error.Trim();
        }
    }
}
