/*
 * Collects site data on a controller machine. It loads a data-point configuration file, keeps the
 * elements marked DataPoint TRUE, and hands each one to ScoutUtils.DoCollect to write into the
 * package. Collect drives these steps: it first checks the machine and util.isPSInstalled, then
 * journals progress and errors rather than throwing. The virtual IsLocalMachineDDC, GetDataNodes
 * and DoCollect let a subclass replace each step. Packages whose Reason is Manual skip this
 * collector.
 */
namespace Telemetry.ScoutCollector
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml;
    using System.IO;
    using Telemetry.Journal;

    [Export(typeof(ICollector))]
    public class SiteDataCollector : ICollector
    {
        public bool SupportJSOnExport { set; get; } = true;
        public SiteDataCollector()
        {
        }
        public virtual bool IsLocalMachineDDC()
        {
            return ScoutUtils.IsLocalMachineDDC();
        }

        public virtual List<XmlElement> GetDataNodes(ScoutUtils util)
        {
            util.LoadXmlDocument(Path.Combine(util.curpath, "DataPointsConfiguration\\SiteDataPoints.xml"));
            XmlElement innerNodes = util.dataPoints.DocumentElement;

            // Only direct children of the root are examined. Cast throws if a child is not an
            // element, such as a comment. The match is ordinal, so DataPoint="true" is skipped.
            return innerNodes.Cast<XmlElement>()
                .Where(innerElement =>
                (innerElement.GetAttribute("DataPoint").Equals("TRUE"))).ToList();
        }

        public virtual void DoCollect(ScoutUtils util, string parentDir, XmlElement node, IPackageWriter packageWriter)
        {
            util.DoCollect(parentDir, node, packageWriter);
        }

        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            try
            {
                ScoutUtils util = new ScoutUtils(context);
                // If either check fails, Collect logs and returns without loading the snap-in or
                // writing anything.
                if (!IsLocalMachineDDC() || !util.isPSInstalled)
                {
                    context.Journal.AddMessage(nameof(SiteDataCollector), "Exiting Site Collection, Either not controller machine or required components not installed.");
                    return;
                }
                context.Journal.AddMessage(nameof(SiteDataCollector), "Beginning collecting site information.");

                util.loadObrotroSnapin();
                List<XmlElement> innerList = GetDataNodes(util);

                string parentDir = "";
                if (context.isParallel)
                {
                    // In parallel mode the same util and packageWriter serve every node. A failing
                    // node is journaled and the others continue; AddMessage takes a lock around
                    // the journal update.
                    Parallel.ForEach(innerList, node =>
                    {
                        try
                        {
                            DoCollect(util, parentDir, node, packageWriter);
                        }
                        catch (Exception ex)
                        {
                            context.Journal.AddMessage(nameof(SiteDataCollector), "An Error occured while parallel collection of Site Info Data Point: " + ex.Message);
                        }
                    });
                }
                else
                {
                    foreach (XmlElement node in innerList)
                    {
                        try
                        {
                            DoCollect(util, parentDir, node, packageWriter);
                        }
                        catch (Exception ex)
                        {
                            context.Journal.AddMessage(nameof(SiteDataCollector), "An Error occured while collecting Site Info Data Point: " + ex.Message);
                        }
                    }
                }
                context.Journal.AddMessage(nameof(SiteDataCollector), "Completed collecting site information.");
            }
            catch (Exception ex)
            {
                // Failures outside a single data point, such as loading the snap-in or the
                // configuration file, end collection here after being journaled.
                context.Journal.AddMessage(nameof(SiteDataCollector), "An Error occured while collecting Site Info: " + ex.Message);
                return;
            }
            
        }
        public String ZipEntryName => "Scout";

        public bool HaveDataAvailable(PackageContext context)
        {
            // A null Reason throws here; only the exact value "Manual" returns false.
            if (context["Reason"].Equals("Manual"))
                return false;
            return true;
        }

        public String CollectorID => "sitedata";
    }

}
