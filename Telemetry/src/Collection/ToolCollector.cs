/*
 * Collects tool-related data points by reading an XML configuration of candidate points, keeping
 * only those marked for collection, and passing each kept element to ScoutUtils.DoCollect along
 * with the shared package writer. Collect handles the nodes either in parallel or one at a time,
 * depending on context.isParallel. A single ScoutUtils instance is shared by every node in both
 * modes. A failure on one node is logged to the journal and the remaining nodes still run.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Telemetry.ScoutCollector;

namespace Telemetry.Collection
{
    [Export(typeof(ICollector))]
    public class ToolCollector : ICollector
    {
        /// <summary>
        /// Virtual so a derived collector can change how a single data-point element is handled;
        /// the base just forwards to ScoutUtils.
        /// </summary>
        public virtual void DoCollect(ScoutUtils util, string parentDir, XmlElement node, IPackageWriter packageWriter)
        {
            util.DoCollect(parentDir, node, packageWriter);
        }

        public virtual List<XmlElement> GetDataNodes(ScoutUtils util)
        {
            // The configuration path is relative to util.curpath, and the filter below reads
            // util.dataPoints, so the load has to come first.
            util.LoadXmlDocument(Path.Combine(util.curpath, @"DataPointsConfiguration\ToolDataPoints.xml"));

            // Keeps only child elements whose DataPoint attribute is exactly "TRUE", which is
            // case-sensitive; a missing attribute returns an empty string and the element is
            // dropped. A non-element child such as an XML comment makes Cast throw, and that
            // exception reaches the outer catch in Collect.
            return util.dataPoints.DocumentElement.Cast<XmlElement>()
                    .Where(innerElement => innerElement.GetAttribute("DataPoint").Equals("TRUE")).ToList();
        }

        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            try
            {
                context.Journal.AddMessage("ToolDataCollector", "Begin Obrotro tools related Telemetry Data Point collection.");
                ScoutUtils util = new ScoutUtils(context);
                String parentDir = "";
                List<XmlElement> nodes = GetDataNodes (util);
                 
                if (context.isParallel)
                {
                    Parallel.ForEach(nodes, (node) =>
                    {
                        try
                        {
                            DoCollect(util, parentDir, node, packageWriter);
                        }
                        catch (Exception e)
                        {
                            context.Journal.AddMessage("ToolDataCollector", "An Error occured while parallel collection of Obrotro tools related Telemetry Data Point: " + e.Message);
                        }
                    });
                }
                else
                {
                    foreach (XmlElement node in nodes)
                    {
                        try
                        {
                            DoCollect(util, parentDir, node, packageWriter);
                        }
                        catch (Exception e)
                        {
                            context.Journal.AddMessage("ToolDataCollector", "An Error occured while collecting Obrotro tools related Telemetry Data Point: " + e.Message);
                        }
                    }
                }
                context.Journal.AddMessage("ToolDataCollector", "completed collecting Obrotro tools related Telemetry datapoints.");
            }
            catch (Exception e)
            {
                context.Journal.AddMessage("ToolDataCollector", "An Error occured while collecting Obrotro tools related Telemetry datapoints: " + e.ToString());
            }
        }

        public string ZipEntryName => "Tool.json";

        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        public string CollectorID => "tooltelemetry";
    }
}
